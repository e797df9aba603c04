namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// A user-edited port as it is saved; inputs sit on the top edge and outputs on the bottom.
/// </summary>
public sealed class CustomPort
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public bool IsOutput { get; set; }
    public ConnectionType ConnectionType { get; set; }

    public static CustomPort FromPortDefinition(PortDefinition port) => new()
    {
        Id = port.Id,
        Label = port.Label,
        IsOutput = port.IsOutput,
        ConnectionType = port.CompatibleConnectionType
    };

    /// <summary>
    /// Inputs and outputs are numbered separately, in list order.
    /// </summary>
    public static IReadOnlyList<PortDefinition> ToPortDefinitions(IEnumerable<CustomPort> ports)
    {
        int inputs = 0, outputs = 0;
        return ports.Select(port => new PortDefinition(
            port.Id,
            port.Label,
            port.IsOutput ? PortSide.Bottom : PortSide.Top,
            port.IsOutput,
            port.ConnectionType,
            port.IsOutput ? outputs++ : inputs++)).ToList();
    }
}
