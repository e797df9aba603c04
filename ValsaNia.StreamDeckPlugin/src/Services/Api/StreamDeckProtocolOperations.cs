/*
 * Carries out each parsed Stream Deck operation on an audio component and reduces the outcome to a
 * StreamDeckProtocolResponse. Most operations find their target through Resolve: a "deviceId" in
 * the payload picks an active component, and otherwise the component the program controls for the
 * relevant type is used (amplifier for volume, inputs and Dirac, music player for transport).
 * WithCapability and WithResult then look up the needed capability and report a missing component
 * and a missing capability as two different failures. Volume requests run one at a time behind a
 * semaphore and expire by age. Sound-control requests carry their own typed payload and go through
 * the command service.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin.Services.Api;

/// <summary>
/// Carries out requests on the component the payload's "deviceId" names, or else on the one the
/// program controls for the request's component type.
/// </summary>
internal sealed class StreamDeckProtocolOperations(
    IStreamDeckStateService stateService,
    IAudioComponentManager componentManager,
    IAudioComponentRegistry registry,
    IAudioComponentCapabilitiesResolver capabilities,
    IControlledAudioComponentResolver controlledComponents,
    ISafeVolumeAdjustmentService volumeAdjustment,
    ISoundControlCommandFactory soundControlCommands,
    ICommandService commandService,
    IPresetsService presetsService,
    TimeProvider timeProvider) : IStreamDeckProtocolOperations
{
    /// <summary>Volume commands run one at a time; one that waited past the maximum age is dropped.</summary>
    private readonly SemaphoreSlim _volumeLock = new(1, 1);

    /// <summary>
    /// Operations not named in a case fall to the default branch and are handled as sound-control
    /// requests (list, set, adjust, toggle).
    /// </summary>
    public async Task<StreamDeckProtocolResponse> ExecuteAsync(StreamDeckProtocolOperation operation, WebSocketMessage request)
    {
        switch (operation)
        {
            case StreamDeckProtocolOperation.VolumeSet:
            case StreamDeckProtocolOperation.VolumeAdjust:
            case StreamDeckProtocolOperation.VolumeMute:
                return await ExecuteVolumeAsync(operation, request);
            case StreamDeckProtocolOperation.TransportPlay:
                return await WithCapability<IPlaybackControlCapability>(request, AudioComponentType.MusicPlayer, c => c.Play());
            case StreamDeckProtocolOperation.TransportPause:
                return await WithCapability<IPlaybackControlCapability>(request, AudioComponentType.MusicPlayer, c => c.Pause());
            case StreamDeckProtocolOperation.TransportNext:
                return await WithCapability<IPlaybackControlCapability>(request, AudioComponentType.MusicPlayer, c => c.NextTrack());
            case StreamDeckProtocolOperation.TransportPrevious:
                return await WithCapability<IPlaybackControlCapability>(request, AudioComponentType.MusicPlayer, c => c.PreviousTrack());
            case StreamDeckProtocolOperation.TransportToggle:
                // Toggle reads the now-playing state to decide between pause and play. A player
                // without that capability counts as not playing, so the toggle sends Play. The
                // component is resolved a second time here, and the null-forgiving operator relies
                // on it still resolving, since WithCapability has just found it.
                return await WithCapability<IPlaybackControlCapability>(request, AudioComponentType.MusicPlayer, async playback =>
                {
                    var nowPlaying = FindCapability<INowPlayingUpdatesCapability>(Resolve(request, AudioComponentType.MusicPlayer)!);
                    var isPlaying = nowPlaying is not null && (await nowPlaying.GetWhatsNowPlaying()).IsPlaying;
                    await (isPlaying ? playback.Pause() : playback.Play());
                });
            case StreamDeckProtocolOperation.TransportToggleLike:
                return await WithCapability<IToggleLikeSongCapability>(request, AudioComponentType.MusicPlayer, c => c.ToggleLikeCurrentSong());
            case StreamDeckProtocolOperation.InputList:
            {
                // Inputs come from the state service rather than from a capability; the reply
                // names the device so the client knows which one the list belongs to.
                var component = Resolve(request, AudioComponentType.Amplifier);
                return component is null
                    ? NoDevice()
                    : StreamDeckProtocolResponse.Data(StreamDeckProtocolResponseKind.InputList,
                        new InputListResult { DeviceId = component.Id, Inputs = await stateService.GetInputSourcesAsync(component) });
            }
            case StreamDeckProtocolOperation.InputSet:
                // Through WithResult, a refusal reported by the device becomes a failure that
                // carries the device's reason.
                return await WithResult<IInputSelectionCapability>(request, AudioComponentType.Amplifier,
                    c => c.SetActiveInputSourceById(request.GetString("inputId")));
            case StreamDeckProtocolOperation.PresetsList:
                // Presets are listed by id and name only, independent of any device.
                return StreamDeckProtocolResponse.Data(StreamDeckProtocolResponseKind.PresetsList,
                    new PresetsListResult { Presets = [.. presetsService.GetPresets().Select(p => new PresetInfo(p.Id, p.Name))] });
            case StreamDeckProtocolOperation.PresetExecute:
            {
                var preset = presetsService.GetPresets().FirstOrDefault(p => p.Id == request.GetString("presetId"));
                if (preset is null)
                {
                    return StreamDeckProtocolResponse.Failed("Preset not found.");
                }
                var result = await presetsService.ExecutePreset(preset);
                // All per-action errors are joined into one message, for example two failed
                // actions give "A: timed out; B: refused".
                return result.HasErrors
                    ? StreamDeckProtocolResponse.Failed(string.Join("; ", result.Errors.Select(e => $"{e.ActionDisplayName}: {e.Message}")))
                    : StreamDeckProtocolResponse.Done();
            }
            case StreamDeckProtocolOperation.AppShow:
                // The command service's boolean outcome is mapped through Result.
                return Result(await commandService.ExecuteCommand(StandardCommandIds.ShowApplicationCommand, CommandInvocationSource.StreamDeck));
            case StreamDeckProtocolOperation.DevicesList:
                // The list is wrapped in an object with a single devices property, not sent as a
                // bare array.
                return StreamDeckProtocolResponse.Data(StreamDeckProtocolResponseKind.DevicesList,
                    new { devices = await stateService.GetAllDeviceStatesAsync() });
            case StreamDeckProtocolOperation.ComponentsList:
                // Each registration is reported with its types as strings and a flag that is set
                // when it is the controlled component for at least one of those types.
                return StreamDeckProtocolResponse.Data(StreamDeckProtocolResponseKind.ComponentsList, new ComponentsListResult
                {
                    Components = [.. registry.GetAllRegistrations().Select(r => new ComponentInfo(r.Id, r.DisplayName,
                        [.. r.ComponentTypes.Select(t => t.ToString())],
                        r.ComponentTypes.Any(t => controlledComponents.FindControlledAudioComponent(t)?.Id == r.Id)))]
                });
            case StreamDeckProtocolOperation.DiracProfileList:
            {
                var component = Resolve(request, AudioComponentType.Amplifier);
                var dirac = component is null ? null : FindCapability<IDiracProfileCapability>(component);
                if (dirac is null)
                {
                    // A missing device and a device without Dirac support give two different
                    // failures.
                    return component is null ? NoDevice() : NotSupported();
                }
                return StreamDeckProtocolResponse.Data(StreamDeckProtocolResponseKind.DiracProfileList, new DiracProfileListResult
                {
                    DeviceId = component.Id,
                    Profiles = [.. (await dirac.GetProfiles()).Select(p => new DiracProfileInfo(p.Name, p.Value, p.IsActive))]
                });
            }
            case StreamDeckProtocolOperation.DiracProfileActivate:
                // The payload's "value" names the profile to select.
                return await WithResult<IDiracProfileCapability>(request, AudioComponentType.Amplifier,
                    c => c.SelectProfile(request.GetString("value")));
            default:
                // An absent payload is replaced by an empty one, so ExecuteSoundControlAsync
                // always receives an object.
                return await ExecuteSoundControlAsync(operation, request.GetPayload<SoundControlPayload>() ?? new SoundControlPayload());
        }
    }

    private async Task<StreamDeckProtocolResponse> ExecuteVolumeAsync(StreamDeckProtocolOperation operation, WebSocketMessage request)
    {
        // The component is resolved before the lock is taken, so a request with no target fails at
        // once instead of queueing.
        var component = Resolve(request, AudioComponentType.Amplifier);
        if (component is null)
        {
            return NoDevice();
        }
        // The operations class is registered as a singleton, so this lock makes all volume
        // commands from every connection run one at a time.
        await _volumeLock.WaitAsync();
        try
        {
            // Age is counted from ReceivedAt, stamped on arrival. A command stuck in the queue
            // behind slow ones for longer than MaximumVolumeCommandAge fails instead of being sent
            // late.
            if (timeProvider.GetUtcNow() - request.ReceivedAt > StreamDeckConstants.MaximumVolumeCommandAge)
            {
                return StreamDeckProtocolResponse.Failed("The volume command expired before it could be sent.");
            }
            if (operation == StreamDeckProtocolOperation.VolumeMute)
            {
                var volumeControl = FindCapability<IVolumeControlCapability>(component);
                if (volumeControl is null)
                {
                    return NotSupported();
                }
                // "muted" asks for a state; without it the mute is toggled.
                var muted = request.GetBoolean("muted");
                // With muted=true on a device that is already muted, no call is made; with
                // muted=true on an unmuted device, mute is toggled; with no "muted" field, mute is
                // always toggled.
                if (muted is null || (await volumeControl.GetVolume()).IsMuted != muted)
                {
                    await volumeControl.ToggleMute();
                }
                return StreamDeckProtocolResponse.Done();
            }
            // Set reads the absolute "value" and adjust reads the relative "delta"; both are
            // handed to the volume adjustment service in dB.
            var value = request.GetDouble(operation == StreamDeckProtocolOperation.VolumeSet ? "value" : "delta");
            if (value is null)
            {
                return StreamDeckProtocolResponse.Failed("The request has no volume value.");
            }
            var result = operation == StreamDeckProtocolOperation.VolumeSet
                ? await volumeAdjustment.SetVolumeDb(component, value.Value)
                : await volumeAdjustment.AdjustVolumeDb(component, value.Value);
            // When the service gives no reason, the outcome's name is used as the error text.
            return result.IsSuccess ? StreamDeckProtocolResponse.Done() : StreamDeckProtocolResponse.Failed(result.Reason ?? result.Outcome.ToString());
        }
        finally
        {
            // Releasing in finally keeps an exception from a device from blocking every later
            // volume command.
            _volumeLock.Release();
        }
    }

    private async Task<StreamDeckProtocolResponse> ExecuteSoundControlAsync(StreamDeckProtocolOperation operation, SoundControlPayload payload)
    {
        // The parse ignores case, so "amplifier" matches Amplifier.
        if (!Enum.TryParse<AudioComponentType>(payload.ComponentType, true, out var type))
        {
            return StreamDeckProtocolResponse.Failed($"Unknown component type '{payload.ComponentType}'.");
        }
        // This follows the same rule as Resolve, but reads the typed payload's DeviceId instead of
        // the raw "deviceId" field.
        var component = payload.DeviceId is null
            ? controlledComponents.FindControlledAudioComponent(type)
            : componentManager.ActiveComponents?.FirstOrDefault(c => c.Id == payload.DeviceId);
        if (component is null)
        {
            return NoDevice();
        }
        // A button made for one device does nothing once the program controls another.
        if (payload.ExpectedDeviceId is not null && payload.ExpectedDeviceId != component.Id)
        {
            return StreamDeckProtocolResponse.Failed("The controlled device has changed.");
        }
        if (operation == StreamDeckProtocolOperation.SoundControlsList)
        {
            // Listing reads the current state and runs no command.
            return StreamDeckProtocolResponse.Data(StreamDeckProtocolResponseKind.SoundControlsList,
                await SoundControlsState.Read(component, type, capabilities));
        }
        var command = operation switch
        {
            StreamDeckProtocolOperation.SoundControlSet when payload.OptionId is not null =>
                soundControlCommands.CreateSetChoiceCommand(component, type, payload.ControlId, payload.OptionId),
            StreamDeckProtocolOperation.SoundControlSet when payload.Value is not null =>
                soundControlCommands.CreateSetValueCommand(component, type, payload.ControlId, payload.Value.Value),
            StreamDeckProtocolOperation.SoundControlAdjust =>
                soundControlCommands.CreateAdjustValueCommand(component, type, payload.ControlId, payload.Steps ?? 1),
            StreamDeckProtocolOperation.SoundControlToggle =>
                soundControlCommands.CreateToggleCommand(component, type, payload.ControlId),
            _ => null
        };
        return command is null
            ? StreamDeckProtocolResponse.Failed("The request has no value or option.")
            : Result(await commandService.ExecuteCommand(command, CommandInvocationSource.StreamDeck));
    }

    private IAudioComponent? Resolve(WebSocketMessage request, AudioComponentType type)
    {
        // An explicit id is looked up only among active components, so an inactive or unknown id,
        // or a null active list, resolves to null and gives NoDevice.
        var deviceId = request.GetString("deviceId");
        return deviceId is null
            ? controlledComponents.FindControlledAudioComponent(type)
            : componentManager.ActiveComponents?.FirstOrDefault(c => c.Id == deviceId);
    }

    private T? FindCapability<T>(IAudioComponent component) where T : ICapability =>
        capabilities.GetCapabilitiesFor(component).FindCapability<T>();

    private async Task<StreamDeckProtocolResponse> WithCapability<T>(WebSocketMessage request, AudioComponentType type, Func<T, Task> action) where T : ICapability
    {
        var component = Resolve(request, type);
        // The capability is looked up only when a component was found; otherwise it stays at its
        // default.
        var capability = component is null ? default : FindCapability<T>(component);
        if (capability is null)
        {
            // A null capability is reported as NoDevice when no component was resolved, and as
            // NotSupported when the component lacks the capability.
            return component is null ? NoDevice() : NotSupported();
        }
        await action(capability);
        return StreamDeckProtocolResponse.Done();
    }

    private async Task<StreamDeckProtocolResponse> WithResult<T>(WebSocketMessage request, AudioComponentType type, Func<T, Task<OperationResult>> action) where T : ICapability
    {
        OperationResult? result = null;
        // The action stores the device's OperationResult. When the component or capability is
        // missing, the action never runs, result stays null and WithCapability's NoDevice or
        // NotSupported response passes through.
        var response = await WithCapability<T>(request, type, async c => result = await action(c));
        return result is { IsSuccess: false } ? StreamDeckProtocolResponse.Failed(result.FailureReason ?? "The device refused the request.") : response;
    }

    /// <summary>
    /// Turns the command service's boolean outcome into Done or a generic failure.
    /// </summary>
    private static StreamDeckProtocolResponse Result(bool success) =>
        success ? StreamDeckProtocolResponse.Done() : StreamDeckProtocolResponse.Failed("The command did not run.");

    private static StreamDeckProtocolResponse NoDevice() => StreamDeckProtocolResponse.Failed("No device to control.");

    private static StreamDeckProtocolResponse NotSupported() => StreamDeckProtocolResponse.Failed("The device does not support this request.");
}
