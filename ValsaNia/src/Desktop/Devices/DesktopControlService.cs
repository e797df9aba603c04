/*
 * Builds the view state for a connected audio device's control cards, plus a status snapshot, from
 * the enabled capabilities the resolver reports for it. ReadAsync reads power, volume, inputs and
 * playback state and folds them into a DeviceControls record, whose flat properties only forward
 * to its three card states. ReadSnapshotAsync uses a component's own status reader when it has
 * one. Otherwise it combines now-playing data with the playing flag and input id held in a
 * DeviceControls, normally the one ReadAsync produced. Every capability read goes through one
 * helper that honours the cancellation token before and during the await.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Presentation.ControlCards;

using System.Linq;

namespace ValsaNia.Desktop.Devices;

/// <summary>
/// The defaults describe the no-device state: not allowed, a prompt message, and cards created with
/// no data, an empty 0 to 0 dB range and control disabled.
/// </summary>
internal sealed record DeviceControls
{
    public bool Allowed { get; init; }

    public string? AccessMessage { get; init; } = "Connect a device to see its controls.";

    public PowerState? Power { get; init; }

    public VolumeCardState VolumeCard { get; init; } = VolumeCardState.Create(volume: null, minDb: 0, maxDb: 0, maxVolumeDb: null, canControl: false);

    public InputCardState InputCard { get; init; } = InputCardState.Create([], activeId: null, canControl: false, savedOrder: null, hiddenIds: null);

    public PlaybackCardState PlaybackCard { get; init; } = PlaybackCardState.Create(isPlaying: null, supported: false, canControl: false);

    public double? VolumeDb => VolumeCard.VolumeDb;

    public bool CanIncreaseVolume => VolumeCard.CanIncreaseVolume;

    public bool CanDecreaseVolume => VolumeCard.CanDecreaseVolume;

    public bool CanMute => VolumeCard.CanMute;

    public string MuteText => VolumeCard.MuteText;

    public IReadOnlyList<InputCardItem> Inputs => InputCard.Inputs;

    public string? InputId => InputCard.ActiveId;

    public bool CanSelectInput => InputCard.CanSelect;

    public bool CanPlayPause => PlaybackCard.CanPlayPause;

    public bool? IsPlaying => PlaybackCard.IsPlaying;

    public bool CanNavigate => PlaybackCard.CanNavigate;
}

internal sealed class DesktopControlService(
    IAudioComponentCapabilitiesResolver capabilities,
    IFavoriteDevicesService favorites,
    IDeviceControlEntitlementService entitlements,
    DesktopLicenseProvider license,
    AudioComponentControlAccess access)
{
    /// <summary>
    /// Saving needs an idle license provider, a current license, and an entitlement that still has
    /// room for another stored device.
    /// </summary>
    public bool CanSave => !license.Busy && license.GetCurrentLicense() is not null && entitlements.CanStoreAdditionalDevice;

    public bool CanControl(string deviceId) => access.CanControl(deviceId);

    /// <summary>
    /// For each capability type only the first enabled instance is used. A missing capability is
    /// never called and leaves its value null, or an empty source list for inputs. A successful
    /// read always returns Allowed true with no access message.
    /// </summary>
    public async Task<DeviceControls> ReadAsync(IAudioComponent component, CancellationToken token = default)
    {
        var volume = capabilities.GetCapabilitiesFor(component)
            .OfType<IVolumeControlCapability>()
            .FirstOrDefault(item => item.CapabilityEnabled);
        var inputs = capabilities.GetCapabilitiesFor(component)
            .OfType<IInputSelectionCapability>()
            .FirstOrDefault(item => item.CapabilityEnabled);
        var playback = capabilities.GetCapabilitiesFor(component)
            .OfType<IPlaybackControlCapability>()
            .FirstOrDefault(item => item.CapabilityEnabled);
        var playbackPosition = capabilities.GetCapabilitiesFor(component)
            .OfType<IPlaybackPositionControlCapability>()
            .FirstOrDefault(item => item.CapabilityEnabled);
        var power = capabilities.GetCapabilitiesFor(component)
            .OfType<IPowerControlCapability>()
            .FirstOrDefault(item => item.CapabilityEnabled);
        // Power is read first because both the volume card and the input card depend on it. Input
        // selection stays allowed when power is null (unknown) and is blocked only when power is
        // explicitly Standby.
        PowerState? powerState = power is null ? null : await ReadCapabilityAsync(power.GetPowerState, token);
        var currentVolume = volume is null
            ? null
            : await ReadCapabilityAsync(volume.GetVolume, token);
        var sources = inputs is null
            ? []
            : await ReadCapabilityAsync(inputs.GetInputSources, token);
        var selectedInput = inputs is null
            ? null
            : await ReadCapabilityAsync(inputs.GetActiveInputSourceId, token);
        // The playing flag comes from the position capability, while the playback-control
        // capability only decides whether play/pause is supported.
        var isPlaying = playbackPosition is null
            ? null
            : await ReadCapabilityAsync(playbackPosition.IsPlaying, token);
        return new DeviceControls
        {
            Allowed = true,
            AccessMessage = null,
            Power = powerState,
            VolumeCard = VolumeCardState.Create(
                currentVolume,
                volume?.MinDecibel ?? 0,
                volume?.MaxDecibel ?? 0,
                favorites.FindFavoriteDeviceById(component.Id)?.MaxVolume,
                powerState != PowerState.Standby),
            InputCard = InputCardState.Create(
                sources.Select(item => new InputCardItem(item.Id, item.Name)),
                selectedInput,
                inputs is not null && powerState != PowerState.Standby),
            PlaybackCard = PlaybackCardState.Create(isPlaying, playback is not null, playbackPosition is not null)
        };
    }

    public async Task<AudioComponentSnapshot> ReadSnapshotAsync(
        IAudioComponent component,
        DeviceControls state,
        CancellationToken token)
    {
        // Checking first means an already-cancelled token throws before either the status reader
        // or any capability is touched.
        token.ThrowIfCancellationRequested();
        // A component that reports its own status bypasses both the capabilities and the passed
        // state.
        if (component is IAudioComponentStatusReader reader)
            return await reader.ReadStatusAsync(token).WaitAsync(token);

        var music = capabilities.GetCapabilitiesFor(component)
            .OfType<INowPlayingUpdatesCapability>()
            .FirstOrDefault(item => item.CapabilityEnabled);
        CurrentTrackInfo? track = music is null
            ? null
            : await ReadCapabilityAsync(music.GetWhatsNowPlaying, token);
        // The state's flag wins, and track data only fills in when it is null. For example, a null
        // state flag and a track with IsPlaying false give "Paused"; with no track as well, the
        // result is "Unknown".
        bool? playing = state.IsPlaying ?? track?.IsPlaying;
        return new AudioComponentSnapshot(
            playing is null ? "Unknown" : playing == true ? "Playing" : "Paused",
            state.InputId,
            track?.TrackName,
            track?.Artists);
    }

    /// <summary>
    /// The early check avoids invoking read on a cancelled token. WaitAsync lets the caller stop
    /// waiting on cancellation, but the started read is not stopped by it.
    /// </summary>
    private static Task<T> ReadCapabilityAsync<T>(Func<Task<T>> read, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return read().WaitAsync(token);
    }
}
