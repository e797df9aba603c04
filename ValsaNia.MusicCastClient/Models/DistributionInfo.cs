using System.Text.Json.Serialization;

namespace ValsaNia.MusicCastClient.Models;

/// <summary>dist/getDistributionInfo</summary>
public sealed class DistributionInfo
{
    /// <summary>
    /// SetClientInfoAsync and SetServerInfoAsync take this group id.
    /// </summary>
    [JsonPropertyName("group_id")] public string? GroupId { get; set; }
    /// <summary>"server", "client" or "none".</summary>
    [JsonPropertyName("role")] public string? Role { get; set; }
    /// <summary>
    /// These are the clients of the group this device serves.
    /// </summary>
    [JsonPropertyName("client_list")] public List<DistributionClient>? ClientList { get; set; }
}

/// <summary>
/// One client of a group, known only by its IP address.
/// </summary>
public sealed class DistributionClient
{
    [JsonPropertyName("ip_address")] public string? IpAddress { get; set; }
}
