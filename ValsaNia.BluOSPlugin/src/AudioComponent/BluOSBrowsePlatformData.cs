namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Platform-specific browse item data for BluOS `&lt;entry&gt;` elements.
/// Stored in <see cref="Contracts.Features.AudioComponents.Capabilities.Browse.BrowseItem.NativeReference"/>
/// so that <see cref="BluOSBrowseCapability.PlayItemAsync"/> can reconstruct the exact
/// playback parameters originally received from the device.
/// </summary>
internal class BluOSBrowsePlatformData
{
    /// <summary>
    /// The <c>key</c> attribute of the <c>&lt;entry&gt;</c> element, used to open the directory.
    /// </summary>
    public string? BrowseKey { get; init; }

    /// <summary>
    /// The <c>playURL</c> attribute of the <c>&lt;entry&gt;</c> element.
    /// </summary>
    public string? PlayURL { get; init; }

    /// <summary>
    /// The <c>autoplayURL</c> attribute of the <c>&lt;entry&gt;</c> element.
    /// </summary>
    public string? AutoplayURL { get; init; }
}
