/*
 * Shared listener defaults: a fallback port, setting keys for enablement and port, and a
 * one-second volume-command age limit.
 */
namespace ValsaNia.StreamDeckPlugin.Services;

internal static class StreamDeckConstants
{
    public const int DefaultPort = 28510;
    public const string EnabledSettingKey = "StreamDeck_Enabled";
    public const string PortSettingKey = "StreamDeck_Port";
    public static readonly TimeSpan MaximumVolumeCommandAge = TimeSpan.FromSeconds(1);
}
