/*
 * Holds one favorite audio device as a mutable object: each constructor argument lands in a
 * settable property, so a device rebuilt from stored data can be edited in place afterwards.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features.FavoriteDevices;

public sealed class FavoriteDevice(
    string id,
    string provider,
    string displayName,
    AudioComponentType[] componentTypes,
    string brand,
    string productName,
    string productImageData,
    string macAddress,
    string hostName,
    double volumeStepDb,
    double? maxVolume = null)
{
    public string Id { get; set; } = id;
    public string Provider { get; set; } = provider;
    public string DisplayName { get; set; } = displayName;
    public AudioComponentType[] ComponentTypes { get; set; } = componentTypes;
    public string Brand { get; set; } = brand;
    public string ProductName { get; set; } = productName;
    public string ProductImageData { get; set; } = productImageData;
    public string MacAddress { get; set; } = macAddress;
    public string HostName { get; set; } = hostName;
    /// <summary>
    /// Has no default, so every caller must supply a step size.
    /// </summary>
    public double VolumeStepDb { get; set; } = volumeStepDb;
    /// <summary>
    /// Stays null when the constructor is called without a maximum volume.
    /// </summary>
    public double? MaxVolume { get; set; } = maxVolume;
}
