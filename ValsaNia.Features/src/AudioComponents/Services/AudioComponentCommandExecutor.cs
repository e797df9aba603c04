/*
 * Runs control actions against a connected audio component. Before each device call it checks
 * again that the component is still connected, allowed by the access rules and in the active list;
 * the role-based paths also check that it is still the controlled component for its role. The
 * generic ExecuteAsync throws InvalidOperationException when a check fails, while the action-based
 * methods return failure results carrying the same fixed messages. A component whose power
 * capability reports anything but On counts as unavailable. Volume steps are derived from
 * favourite-device settings and entitlements, and input cycling wraps around and then goes through
 * the SelectInput path.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Features.AudioComponents.Commands;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class AudioComponentCommandExecutor(
    IControlledAudioComponentResolver active,
    IAudioComponentManager manager,
    IAudioComponentCapabilitiesResolver capabilities,
    AudioComponentControlAccess access,
    IFavoriteDevicesService favorites,
    IEntitlementService entitlements,
    ISafeVolumeAdjustmentService volumeAdjustment) : IAudioComponentActionExecutor
{
    public async Task ExecuteAsync<TCapability>(
        string componentId,
        Func<TCapability, CancellationToken, Task> action,
        CancellationToken cancellationToken)
        where TCapability : class, ICapability
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The component may be null here; the local IsCurrent rejects null before any
        // null-forgiving use below.
        IAudioComponent? component = manager.ActiveComponents.FirstOrDefault(item => item.Id == componentId);
        if (!IsCurrent())
        {
            throw new InvalidOperationException("The selected device, connection or licence is no longer available.");
        }

        // A component without a power capability is treated as on. The power query is awaited and
        // the device can change meanwhile, so currency is checked again afterwards.
        IPowerControlCapability? power = capabilities.GetCapabilitiesFor(component!).FindCapability<IPowerControlCapability>();
        if (power is not null && await power.GetPowerState() != PowerState.On)
        {
            throw new InvalidOperationException("The selected device is in standby.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrent())
        {
            throw new InvalidOperationException("The selected device, connection or licence is no longer available.");
        }

        TCapability? capability = capabilities.GetCapabilitiesFor(component!).FindCapability<TCapability>();
        // A capability that exists but reports itself disabled is rejected the same way as a
        // missing one.
        if (capability is null || !capability.CapabilityEnabled)
        {
            throw new InvalidOperationException("This action is not currently supported by the device.");
        }

        await action(capability, cancellationToken);

        // Local function over the captured component. Unlike the role-based overload, it does not
        // check which component is controlled for a role. It compares against the active list by
        // reference, since == on an interface type is reference equality.
        bool IsCurrent() => component is not null &&
            component.Status == AudioComponentStatus.Connected &&
            access.CanControl(component.Id) &&
            manager.ActiveComponents.Any(item => item == component);
    }

    private static IOperationResult Unavailable() => OperationResult.Failure("The selected device, connection or licence is no longer available.");

    private static IOperationResult Unsupported() => OperationResult.Failure("This action is not currently supported by the device.");

    /// <summary>
    /// Every condition must hold at call time, because an earlier await may have let the component
    /// drop out of the active list or be replaced as the controlled component for the role.
    /// </summary>
    private bool IsCurrent(IAudioComponent component, AudioComponentType role)
        => component.Status == AudioComponentStatus.Connected &&
            access.CanControl(component.Id) &&
            active.FindControlledAudioComponent(role) == component &&
            manager.ActiveComponents.Any(item => item == component);

    /// <summary>
    /// Currency is checked on both sides of the awaited power query because the state can change
    /// while it is pending.
    /// </summary>
    private async Task<bool> IsReadyAsync(IAudioComponent component, AudioComponentType role)
    {
        if (!IsCurrent(component, role))
        {
            return false;
        }

        IPowerControlCapability? power = capabilities.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>();
        if (power is not null && await power.GetPowerState() != PowerState.On)
        {
            return false;
        }

        return IsCurrent(component, role);
    }

    public async Task<IOperationResult> ExecuteAsync(AudioControlAction action, IAudioComponent component, string? inputId = null)
    {
        // The action decides the role, and the component must currently be the controlled one for
        // that role.
        AudioComponentType role = AudioControlActions.TargetRole(action);
        if (component is null || !await IsReadyAsync(component, role))
        {
            return Unavailable();
        }

        ICapability[] available = capabilities.GetCapabilitiesFor(component);
        // Mute goes through the volume path too, so a device without a readable finite volume
        // cannot be muted.
        if (action is AudioControlAction.VolumeUp or AudioControlAction.VolumeDown or AudioControlAction.Mute)
        {
            return await ExecuteVolumeAsync(action, component, available.FindCapability<IVolumeControlCapability>());
        }

        if (action == AudioControlAction.SelectInput)
        {
            IInputSelectionCapability? input = available.FindCapability<IInputSelectionCapability>();
            // inputId must equal one of the source ids the device reports, otherwise Unsupported.
            if (input is null || !(await input.GetInputSources()).Any(item => item.Id == inputId))
            {
                return Unsupported();
            }

            // Listing the sources was awaited, so readiness is checked again before switching.
            if (!await IsReadyAsync(component, role))
            {
                return Unavailable();
            }

            return await input.SetActiveInputSourceById(inputId!);
        }

        if (action == AudioControlAction.Like)
        {
            IToggleLikeSongCapability? like = available.FindCapability<IToggleLikeSongCapability>();
            if (like is null)
            {
                return Unsupported();
            }

            // Only currency is checked again before toggling a like; power state is not.
            if (!IsCurrent(component, role))
            {
                return Unavailable();
            }

            await like.ToggleLikeCurrentSong();
            return OperationResult.Success();
        }

        IPlaybackControlCapability? player = available.FindCapability<IPlaybackControlCapability>();
        if (player is null)
        {
            return Unsupported();
        }

        // playing stays null unless a position capability answers. Null together with
        // RequiresKnownPlaybackState gives Unsupported; otherwise the later branch sends Play.
        bool? playing = null;
        if (action is AudioControlAction.PlayPause)
        {
            if (available.FindCapability<IPlaybackPositionControlCapability>() is { } position)
            {
                playing = await position.IsPlaying();
            }

            if (playing is null && access.RequiresKnownPlaybackState)
            {
                return Unsupported();
            }
        }

        if (!await IsReadyAsync(component, role))
        {
            return Unavailable();
        }

        if (action is AudioControlAction.PlayPause)
        {
            // Only a known true state pauses; false or unknown plays.
            if (playing == true)
            {
                await player.Pause();
            }
            else
            {
                await player.Play();
            }
        }
        else
        {
            // Every remaining action is dispatched by AudioControlActions through the capability
            // resolver.
            await AudioControlActions.ExecuteAsync(action, component, capabilities);
        }

        return OperationResult.Success();
    }

    private async Task<IOperationResult> ExecuteVolumeAsync(AudioControlAction action, IAudioComponent component, IVolumeControlCapability? volume)
    {
        if (volume is null)
        {
            return Unsupported();
        }

        Volume? current = await volume.GetVolume();
        // A missing or non-finite current level rejects every volume action, Mute included.
        if (current is null || !double.IsFinite(current.Decibel))
        {
            return Unsupported();
        }

        FavoriteDevice? favorite = favorites.FindFavoriteDeviceById(component.Id);
        // Example: device maximum 0 dB and favourite MaxVolume -10 give a maximum of -10, so
        // VolumeUp at -10 returns Unsupported. Without a favourite limit, the device maximum
        // applies.
        double maximum = Math.Min(volume.MaxDecibel, favorite?.MaxVolume ?? volume.MaxDecibel);
        // && binds tighter than ||, so each action is compared only with its own bound.
        if (action == AudioControlAction.VolumeUp && current.Decibel >= maximum ||
            action == AudioControlAction.VolumeDown && current.Decibel <= volume.MinDecibel)
        {
            return Unsupported();
        }

        if (action == AudioControlAction.Mute)
        {
            // Mute checks readiness for the Amplifier role, not for the role that the action maps
            // to.
            if (!await IsReadyAsync(component, AudioComponentType.Amplifier))
            {
                return Unavailable();
            }

            await volume.ToggleMute();
            return OperationResult.Success();
        }

        // A step is only computed when the device range is finite and ordered and a saved limit,
        // if any, is finite (no limit means no ceiling). Devices that are not favourites cannot be stepped.
        if (favorite is not null &&
            double.IsFinite(volume.MinDecibel) && double.IsFinite(volume.MaxDecibel) && volume.MinDecibel <= volume.MaxDecibel &&
            (favorite.MaxVolume is not { } configured || double.IsFinite(configured)))
        {
            double step = await FavoriteVolumeStep.ForControlAsync(entitlements, favorite, () => volume);
            if (access.EnforceMinimumVolumeStep)
            {
                double minimum = await volume.GetMinimumVolumeStepDb();
                // Example: a favourite step of 0.5 dB with a device minimum of 1 dB becomes 1 dB.
                step = Math.Max(step, minimum);
            }

            // A non-finite or non-positive step gives Unavailable, the same result as lost
            // readiness.
            if (double.IsFinite(step) && step > 0 && await IsReadyAsync(component, AudioComponentType.Amplifier))
            {
                // VolumeDown passes the step negated.
                return await volumeAdjustment.AdjustVolumeDb(component, action == AudioControlAction.VolumeUp ? step : -step);
            }

            return Unavailable();
        }

        return Unsupported();
    }

    public async Task<IOperationResult> CycleInputAsync(IAudioComponent component, int direction)
    {
        if (component is null || !await IsReadyAsync(component, AudioComponentType.Amplifier))
        {
            return Unavailable();
        }

        if (capabilities.GetCapabilitiesFor(component).FindCapability<IInputSelectionCapability>() is not { } input)
        {
            return Unsupported();
        }

        AmpSource[] choices = await input.GetInputSources();
        if (choices.Length == 0)
        {
            return Unsupported();
        }

        string? current = await input.GetActiveInputSourceId();
        // FindIndex gives -1 when the active id is not listed. With 4 choices and direction +1
        // that is (-1+1+4)%4 = 0, the first source; from index 0 with direction -1 it is 3, the
        // last.
        int index = Array.FindIndex(choices, item => item.Id == current);
        index = (index + direction + choices.Length) % choices.Length;
        // Reusing SelectInput checks again that the id is listed and that the device is still
        // ready.
        return await ExecuteAsync(AudioControlAction.SelectInput, component, choices[index].Id);
    }

    public async Task<IOperationResult> TogglePowerAsync(IAudioComponent component, AudioComponentType role)
    {
        // Power state is not checked here, so a component in standby can still be toggled on.
        if (!IsCurrent(component, role))
        {
            return Unavailable();
        }

        return capabilities.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>() is { } power
            ? await power.TogglePower()
            : Unsupported();
    }
}
