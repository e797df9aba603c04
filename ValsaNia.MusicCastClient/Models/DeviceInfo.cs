using System.Text.Json.Serialization;

namespace ValsaNia.MusicCastClient.Models;

/// <summary>system/getDeviceInfo</summary>
public sealed class DeviceInfo
{
    [JsonPropertyName("model_name")] public string? ModelName { get; set; }
    /// <summary>The device's MAC address as 12 hex digits.</summary>
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
}
