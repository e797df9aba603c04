namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// The icons a user can pick for a node, by name; the path data is drawn in a 24x24 box.
/// </summary>
internal static class NodeIconCatalog
{
    internal static readonly IReadOnlyList<(string Name, string PathData)> Icons =
    [
        ("Amplifier", new Components.Amplifiers.AmplifierNodeType().IconPathData),
        ("Music Player", new Components.MusicPlayers.MusicPlayerNodeType().IconPathData),
        ("DAC", new Components.Dacs.DacNodeType().IconPathData),
        ("Speaker", new Components.Speakers.SpeakerNodeType().IconPathData),
        ("Network Switch", new Components.Networking.NetworkSwitchNodeType().IconPathData),
        ("Router", new Components.Networking.RouterNodeType().IconPathData),
        ("Computer", new Components.Computers.ComputerNodeType().IconPathData),
        ("Gaming Console", "M7 7H17C19.7614 7 22 9.23858 22 12V13C22 15.2091 20.2091 17 18 17C16.8 17 15.9 16.3 15.3 15.5H8.7C8.1 16.3 7.2 17 6 17C3.79086 17 2 15.2091 2 13V12C2 9.23858 4.23858 7 7 7ZM6 10V11.25H4.75V12.75H6V14H7.5V12.75H8.75V11.25H7.5V10H6ZM16.5 10.5A1 1 0 1 0 16.5 12.5A1 1 0 1 0 16.5 10.5ZM18.5 12.5A1 1 0 1 0 18.5 14.5A1 1 0 1 0 18.5 12.5Z"),
        ("Custom", DeviceIconPaths.Custom)
    ];

    /// <summary>
    /// Unknown names give the generic custom icon.
    /// </summary>
    public static string GetPathData(string name) =>
        Icons.FirstOrDefault(icon => string.Equals(icon.Name, name, StringComparison.OrdinalIgnoreCase)).PathData ?? DeviceIconPaths.Custom;
}

internal static class DeviceIconPaths
{
    internal const string Custom = "M12 7C12.4142 7 12.75 7.33579 12.75 7.75V11.25H16.25C16.6642 11.25 17 11.5858 17 12C17 12.4142 16.6642 12.75 16.25 12.75H12.75V16.25C12.75 16.6642 12.4142 17 12 17C11.5858 17 11.25 16.6642 11.25 16.25V12.75H7.75C7.33579 12.75 7 12.4142 7 12C7 11.5858 7.33579 11.25 7.75 11.25H11.25V7.75C11.25 7.33579 11.5858 7 12 7ZM3 6.25C3 4.45507 4.45507 3 6.25 3H17.75C19.5449 3 21 4.45507 21 6.25V17.75C21 19.5449 19.5449 21 17.75 21H6.25C4.45507 21 3 19.5449 3 17.75V6.25ZM6.25 4.5C5.2835 4.5 4.5 5.2835 4.5 6.25V17.75C4.5 18.7165 5.2835 19.5 6.25 19.5H17.75C18.7165 19.5 19.5 18.7165 19.5 17.75V6.25C19.5 5.2835 18.7165 4.5 17.75 4.5H6.25Z";

    /// <summary>
    /// Older layouts saved an icon by its catalog name or not at all; both are turned into path data.
    /// </summary>
    public static string UpgradeLegacy(string? pathData)
    {
        if (string.IsNullOrWhiteSpace(pathData)) return Custom;
        return NodeIconCatalog.Icons.Any(icon => string.Equals(icon.Name, pathData, StringComparison.OrdinalIgnoreCase))
            ? NodeIconCatalog.GetPathData(pathData)
            : pathData;
    }
}
