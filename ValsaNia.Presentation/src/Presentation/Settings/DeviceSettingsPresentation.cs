using System;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Presentation.Settings;

/// <summary>
/// Presentation rules for audio-device settings.
/// </summary>
public static class DeviceSettingsPresentation
{
    /// <summary>
    /// Lowest volume limit accepted by IsValidVolumeLimit.
    /// </summary>
    public const double MinimumLimitDb = -100;
    public const double MaximumStepDb = 3;

    /// <summary>
    /// Snaps a step to whole multiples of the device minimum, at least one multiple
    /// and no more than <see cref="MaximumStepDb"/> allows.
    /// </summary>
    public static double SnapVolumeStep(double value, double minimum) =>
        Math.Round(
            Math.Clamp(
                Math.Round(value / minimum),
                1,
                Math.Max(1, Math.Floor(MaximumStepDb / minimum))) *
            minimum,
            2);

    /// <summary>
    /// Accepts only finite values from -100 dB up to 0 dB inclusive, so NaN and infinities are
    /// rejected before the range test.
    /// </summary>
    public static bool IsValidVolumeLimit(double value) =>
        double.IsFinite(value) && value is >= MinimumLimitDb and <= 0;

    /// <summary>
    /// Every status other than Connecting and Connected gets an empty label rather than text.
    /// </summary>
    public static string ConnectionLabel(AudioComponentStatus status) => status switch
    {
        AudioComponentStatus.Connecting => "Connecting...",
        AudioComponentStatus.Connected => "Connected",
        _ => string.Empty
    };
}
