/*
 * Defines a player hotkey with no default binding that stops playback, and its handler that finds
 * the media player currently under control, looks up its playback-control capability and awaits
 * Stop. The handler returns null in every case, so a missing player, a player without that
 * capability and a completed stop all look the same to the caller. Its two collaborators are
 * injected and used in that order: component first, then capabilities.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class StopPlaybackCommand : IHotkeyCommand
{
    /// <summary>
    /// The Id is a fixed string, separate from the Key used for the hotkey binding.
    /// </summary>
    public string Id => "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7";
    public string DisplayName => "Stop";
    public string Key => "StopPlaybackHotKey";
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Player controls";
}

internal class StopPlaybackCommandHandler : ICommandHandler<StopPlaybackCommand>
{
    private readonly ControlledAudioComponentResolver _componentResolver;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public StopPlaybackCommandHandler(ControlledAudioComponentResolver componentResolver,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _componentResolver = componentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public async Task<IOperationResult?> Handle(StopPlaybackCommand command)
    {
        // Null when no media player is currently controlled.
        IAudioComponent? activeMediaPlayer = _componentResolver.FindControlledAudioComponent(AudioComponentType.MediaPlayer);

        // The capability lookup runs only when a player was found; a null player short-circuits to
        // a null capability.
        IPlaybackControlCapability? playbackControlCapability = activeMediaPlayer is null
            ? null
            : _capabilitiesProvider.GetCapabilitiesFor(activeMediaPlayer)
                .FindCapability<IPlaybackControlCapability>();

        // Stopping is silently skipped when there is no player or the player cannot stop.
        if (playbackControlCapability is null)
        {
            return null;
        }

        await playbackControlCapability.Stop();
        return null;
    }
}
