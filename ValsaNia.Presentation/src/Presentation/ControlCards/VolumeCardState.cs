using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using System;

namespace ValsaNia.Presentation.ControlCards;

/// <summary>
/// Represents optional volume control state using the native <see cref="Volume.Decibel"/>.
/// Intended for amplifier and DAC devices.
/// </summary>
public sealed record VolumeCardState
{
    /// <summary>
    /// Creates volume card state.
    /// </summary>
    public static VolumeCardState Create(
        Volume? volume,
        double minDb,
        double maxDb,
        double? maxVolumeDb,
        bool canControl)
    {
        // A non-finite decibel value, such as NaN or infinity, is treated the same as no volume at
        // all.
        var supported = volume is not null && double.IsFinite(volume.Decibel);
        // Limits must be finite and ordered; when they are not, both read as 0 and adjustment is
        // disabled.
        var valid = double.IsFinite(minDb) && double.IsFinite(maxDb) && minDb <= maxDb;
        // A null clamp is allowed; only a non-finite clamp is rejected.
        var validMax = maxVolumeDb is null || double.IsFinite(maxVolumeDb.Value);
        var canAdjust = supported && canControl && valid && validMax;
        // The lower of the range top and the clamp wins, e.g. maxDb 0 with clamp -10 stops
        // increases at -10; a clamp above maxDb has no effect.
        var effectiveMax = validMax ? Math.Min(maxDb, maxVolumeDb ?? maxDb) : maxDb;
        return new()
        {
            VolumeDb = supported ? volume!.Decibel : null,
            MinDb = valid ? minDb : 0,
            MaxDb = valid ? maxDb : 0,
            MaxVolumeDb = validMax ? maxVolumeDb : null,
            IsMuted = supported && volume!.IsMuted,
            NativeVolumeText = supported &&
                !string.IsNullOrWhiteSpace(volume!.NativeVolume) ?
                $"Reported by device: {volume.NativeVolume}" :
                "",
            CanAdjustVolume = canAdjust,
            CanDecreaseVolume = canAdjust && volume!.Decibel > minDb,
            CanIncreaseVolume = canAdjust && volume!.Decibel < effectiveMax,
            CanMute = supported && canControl
        };
    }

    /// <summary>
    /// Gets the current volume in decibels, or <see langword="null"/> when unavailable.
    /// </summary>
    public double? VolumeDb
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets the minimum adjustment for app volume in decibels.
    /// </summary>
    public double MinDb
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets the maximum adjustment for app volume in decibels.
    /// </summary>
    public double MaxDb
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets the maximum clamp for app volume in decibels.
    /// </summary>
    public double? MaxVolumeDb
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the device is muted.
    /// </summary>
    public bool IsMuted
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets device-native display text for current volume.
    /// </summary>
    public string NativeVolumeText
    {
        get;
        private init
        {
            field = value;
        }
    } = "";

    /// <summary>
    /// Gets a value indicating whether volume can be adjusted.
    /// </summary>
    public bool CanAdjustVolume
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether volume can be increased now.
    /// </summary>
    public bool CanIncreaseVolume
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether volume can be decreased now.
    /// </summary>
    public bool CanDecreaseVolume
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether mute can be toggled now.
    /// </summary>
    public bool CanMute
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets the volume decibels as text. e.g. <c>-30.0</c>
    /// </summary>
    public string VolumeDecibelText
    {
        get
        {
            if (VolumeDb is not { } db)
            {
                return "--";
            }
            // One decimal place, e.g. -30 shows as -30.0.
            return $"{db:F1}";
        }
    }

    /// <summary>
    /// Gets the volume decibels as text. e.g. <c>-30.0 dB</c>
    /// </summary>
    public string VolumeText =>
        VolumeDb is null ?
        "Volume unavailable" :
        VolumeDecibelText + " dB";

    /// <summary>
    /// Gets the accessible mute action label for current state.
    /// </summary>
    public string MuteText =>
        IsMuted ?
        "Unmute" :
        "Mute";

    /// <summary>
    /// Gets the maximum volume limit as accessible text. e.g. <c>Max: 30.0 dB</c>
    /// </summary>
    public string? MaxVolumeLimitText
    {
        get
        {
            if (MaxVolumeDb is not { } db)
            {
                return null;
            }
            return $"Max: {db:F1} dB";
        }
    }

    /// <summary>
    /// Gets a value indicating whether the current volume is at the configured maximum.
    /// </summary>
    public bool IsAtMaxVolume
    {
        get
        {
            if (VolumeDb is { } volume &&
                MaxVolumeDb is { } max)
            {
                // Greater than or equal, so a device already above the clamp also counts as at
                // maximum.
                return volume >= max;
            }
            // Without both a volume and a clamp the indicator stays off; MaxDb alone never sets
            // it.
            return false;
        }
    }
}
