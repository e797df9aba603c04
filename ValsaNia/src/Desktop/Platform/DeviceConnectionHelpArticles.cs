using ValsaNia.Features.AudioComponents.Controls;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// The help article for connecting a device of each ecosystem.
/// </summary>
internal static class DeviceConnectionHelpArticles
{
    public static Uri GetUri(DeviceConnectionHelpTopic topic) => new(topic switch
    {
        DeviceConnectionHelpTopic.BluOS => "https://www.vendor.example/help/connect-bluos/",
        DeviceConnectionHelpTopic.Heos => "https://www.vendor.example/help/connect-heos/",
        DeviceConnectionHelpTopic.MusicCast => "https://www.vendor.example/help/connect-musiccast/",
        _ => throw new ArgumentOutOfRangeException(nameof(topic))
    });
}
