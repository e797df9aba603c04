namespace ValsaNia.MusicCastClient.Discovery;

/// <summary>A MusicCast device found by SSDP or identified by its address.</summary>
public sealed class MusicCastDiscoveredDevice
{
    /// <summary>The UPnP UDN, when the device came from a description document.</summary>
    public string? UniqueId { get; init; }
    public required string IpAddress { get; init; }
    /// <summary>host[:port] of the Extended Control API; null means the IP address on port 80.</summary>
    public string? ControlHost { get; init; }
    public required string Manufacturer { get; init; }
    public required string ModelName { get; init; }
    public required string FriendlyName { get; init; }
    public string? MacAddress { get; init; }
}
