using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Descriptor record for a device node on the setup canvas.
/// </summary>
/// <param name="Id">Device / loudspeaker / computer ID.</param>
/// <param name="ProviderId">Plugin provider ID that built this device descriptor (e.g., "hifi.blueos").</param>
/// <param name="DisplayName">Human-readable name shown in the canvas node.</param>
/// <param name="ComponentTypes">Component capability types supported by this device.</param>
/// <param name="Brand">Brand name shown in the canvas node.</param>
/// <param name="ProductName">Product line name shown in the canvas node.</param>
/// <param name="ProductImageData">Optional product image data for the canvas node.</param>
/// <param name="MacAddress">MAC address in colon-separated uppercase format for canvas identity/equality.</param>
/// <param name="HostName">Network hostname / FQDN for canvas identity/re-resolution.</param>
/// <param name="VolumeStepDb">Volume-control step nominal dB. Defaults to 0.5 until the user edits it.</param>
/// <param name="MaxVolume">User-editable maximum volume limit, or null if unset.</param>
/// <param name="PortOverrides">User-configured custom port definitions. Null until the user edits ports.</param>
public record CanvasDeviceModel(
    string Id,
    string? ProviderId,
    string? DisplayName,
    AudioComponentType[]? ComponentTypes,
    string? Brand,
    string? ProductName,
    string? ProductImageData,
    string? MacAddress,
    string? HostName,
    double VolumeStepDb = 0.5,
    double? MaxVolume = null,
    List<CustomPort>? PortOverrides = null);
