/*
 * Sends transport commands to a BluOS player and then re-reads its state so listeners see the
 * outcome. Play, Pause and Stop go straight to the device. NextTrack and PreviousTrack first ask
 * an optional stream playback registry for a navigation target, and fall back to the player's own
 * Skip and Back only when the registry does not take the request. Each path that reaches the
 * device waits 500 ms and then calls the component's PlaybackStateChanged.
 */
using Blu4Net;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

internal class BluOSPlaybackControlCapability : IPlaybackControlCapability
{
    private readonly BluOSAudioComponent _bluOSAudioComponent;
    /// <summary>
    /// Null when no registry is registered, in which case track navigation always uses the device's
    /// own skip and back.
    /// </summary>
    private readonly Lazy<IValsaNiaStreamPlaybackRegistry?> _streamPlaybackRegistry;

    public BluOSPlaybackControlCapability(BluOSAudioComponent bluOSAudioComponent, IServiceProvider serviceProvider)
    {
        _bluOSAudioComponent = bluOSAudioComponent;
        _streamPlaybackRegistry = new Lazy<IValsaNiaStreamPlaybackRegistry?>(() => serviceProvider.GetService<IValsaNiaStreamPlaybackRegistry>());
    }

    public string AudioComponentId => _bluOSAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task Play()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        await bluPlayer.Play().WithErrorHandling(_bluOSAudioComponent);

        // Give the device time to process the command before fetching state
        await Task.Delay(500);
        await _bluOSAudioComponent.PlaybackStateChanged();
    }

    public async Task Pause()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        await bluPlayer.Pause().WithErrorHandling(_bluOSAudioComponent);

        // Give the device time to process the command before fetching state
        await Task.Delay(500);
        await _bluOSAudioComponent.PlaybackStateChanged();
    }

    public async Task Stop()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        await bluPlayer.Stop().WithErrorHandling(_bluOSAudioComponent);

        // Give the device time to process the command before fetching state
        await Task.Delay(500);
        await _bluOSAudioComponent.PlaybackStateChanged();
    }

    public async Task NextTrack()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        // A true result means the navigation was handled and any needed refresh already happened,
        // so returning here avoids a second device command and refresh.
        if (await TryNavigateValsaNiaStreamAsync(bluPlayer, ValsaNiaStreamNavigationDirection.Next).ConfigureAwait(false))
            return;

        // XmlException is passed to the error-handling wrapper as an extra exception type for
        // Skip, and likewise for Back below.
        await bluPlayer.Skip().WithErrorHandling(_bluOSAudioComponent, typeof(System.Xml.XmlException));

        await RefreshPlaybackStateAsync().ConfigureAwait(false);
    }

    public async Task PreviousTrack()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        if (await TryNavigateValsaNiaStreamAsync(bluPlayer, ValsaNiaStreamNavigationDirection.Previous).ConfigureAwait(false))
            return;

        await bluPlayer.Back().WithErrorHandling(_bluOSAudioComponent, typeof(System.Xml.XmlException));

        await RefreshPlaybackStateAsync().ConfigureAwait(false);
    }

    private async Task<bool> TryNavigateValsaNiaStreamAsync(BluPlayer bluPlayer, ValsaNiaStreamNavigationDirection direction)
    {
        var registry = _streamPlaybackRegistry.Value;
        // Returning false lets the caller fall back to device navigation.
        if (registry is null || !registry.TryGetNavigationTarget(AudioComponentId, direction, out var target))
            return false;

        // The registry took the request but has nothing to play, so it counts as handled with no
        // device command and no refresh.
        if (target is null)
            return true;

        var playUrl = $"/Play?url={Uri.EscapeDataString(target.PlaybackUri.AbsoluteUri)}";
        await bluPlayer.MusicBrowser.PlayURL(playUrl).ConfigureAwait(false);
        await RefreshPlaybackStateAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Used by both navigation paths, with the same 500 ms pause that Play, Pause and Stop use
    /// before re-reading state.
    /// </summary>
    private async Task RefreshPlaybackStateAsync()
    {
        await Task.Delay(500);
        await _bluOSAudioComponent.PlaybackStateChanged().ConfigureAwait(false);
    }
}
