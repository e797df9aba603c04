namespace ValsaNia.Contracts.Features.Telemetry;

/// <summary>
/// Records high-level user actions so an administrator can see how
/// HiFi Control is being used. Delivery is best-effort.
/// </summary>
public interface IUsageTelemetry
{
    /// <summary>
    /// Only feature and action are required; the rest default to null.
    /// </summary>
    void Track(string feature, string action, string detail = null, string source = null,
               string result = null);
}
