/*
 * Sends play, pause, stop, next and previous commands to one HEOS player. Each command is skipped
 * when the component has no client. Otherwise it runs through the shared error-handling wrapper,
 * logs a warning when the device answers with failure, and swallows any exception, so callers
 * never see an error. Next and previous first ask the optional stream registry whether it owns
 * navigation for this component. If it does, the registry's target URL is played in place of the
 * device's own queue step.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.HeosClient.Models;
using Microsoft.Extensions.Logging;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

public class HeosPlaybackControlCapability : IPlaybackControlCapability, IHeosAudioComponentCapability
{
    private HeosAudioComponent _heosAudioComponent;
    /// <summary>
    /// This is optional, and without it next and previous always use the device queue.
    /// </summary>
    private readonly IValsaNiaStreamPlaybackRegistry? _streamPlaybackRegistry;

    public HeosPlaybackControlCapability(
        HeosAudioComponent heosAudioComponent,
        IValsaNiaStreamPlaybackRegistry? streamPlaybackRegistry = null)
    {
        _heosAudioComponent = heosAudioComponent;
        _streamPlaybackRegistry = streamPlaybackRegistry;
    }

    public string AudioComponentId => _heosAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task Play()
    {
        if (_heosAudioComponent.HeosClient == null) return;

        try
        {
            var succeeded = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.SetPlayStateAsync(_heosAudioComponent.PlayerId, PlayState.Play),
                _heosAudioComponent).ConfigureAwait(false);
            LogRejected(succeeded, "play");
        }
        catch { }
    }

    public async Task Pause()
    {
        if (_heosAudioComponent.HeosClient == null) return;

        try
        {
            var succeeded = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.SetPlayStateAsync(_heosAudioComponent.PlayerId, PlayState.Pause),
                _heosAudioComponent).ConfigureAwait(false);
            LogRejected(succeeded, "pause");
        }
        catch { }
    }

    public async Task Stop()
    {
        if (_heosAudioComponent.HeosClient == null) return;

        try
        {
            var succeeded = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.SetPlayStateAsync(_heosAudioComponent.PlayerId, PlayState.Stop),
                _heosAudioComponent).ConfigureAwait(false);
            LogRejected(succeeded, "stop");
        }
        catch { }
    }

    public async Task NextTrack()
    {
        if (_heosAudioComponent.HeosClient == null) return;

        try
        {
            // The registry takes precedence, and once it handles the step the device skip is not
            // sent.
            if (await TryNavigateValsaNiaStreamAsync(ValsaNiaStreamNavigationDirection.Next).ConfigureAwait(false))
            {
                return;
            }

            var succeeded = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.PlayNextAsync(_heosAudioComponent.PlayerId),
                _heosAudioComponent).ConfigureAwait(false);
            LogRejected(succeeded, "next");
        }
        catch { }
    }

    public async Task PreviousTrack()
    {
        if (_heosAudioComponent.HeosClient == null) return;

        try
        {
            if (await TryNavigateValsaNiaStreamAsync(ValsaNiaStreamNavigationDirection.Previous).ConfigureAwait(false))
            {
                return;
            }

            var succeeded = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.PlayPreviousAsync(_heosAudioComponent.PlayerId),
                _heosAudioComponent).ConfigureAwait(false);
            LogRejected(succeeded, "previous");
        }
        catch { }
    }

    public void Connect() { }
    public void Disconnect() { }

    private async Task<bool> TryNavigateValsaNiaStreamAsync(
        ValsaNiaStreamNavigationDirection direction)
    {
        // Returning false means the registry does not own navigation for this component, so the
        // caller falls back to the device command.
        if (_streamPlaybackRegistry is null ||
            !_streamPlaybackRegistry.TryGetNavigationTarget(AudioComponentId, direction, out var target))
        {
            return false;
        }

        // A claimed step with no target still counts as handled, so nothing is played and the
        // device queue is not advanced.
        if (target is null)
        {
            return true;
        }

        // The null-forgiving operator relies on both callers having checked HeosClient before
        // reaching this point.
        var succeeded = await HeosTaskExtensions.WithErrorHandling(
            _heosAudioComponent.HeosClient!.PlayUrlAsync(
                _heosAudioComponent.PlayerId,
                target.PlaybackUri.AbsoluteUri),
            _heosAudioComponent).ConfigureAwait(false);
        LogRejected(
            succeeded,
            direction == ValsaNiaStreamNavigationDirection.Next
                ? "HiFi Control stream next"
                : "HiFi Control stream previous");

        // This returns true even when the device rejected the URL, so the caller does not also
        // send the device skip.
        return true;
    }

    /// <summary>
    /// Only failures are logged, and the warning carries the operation name along with the
    /// component id, hostname and player id.
    /// </summary>
    private void LogRejected(bool succeeded, string operation)
    {
        if (succeeded)
        {
            return;
        }

        _heosAudioComponent.Logger.LogWarning(
            "HEOS rejected playback operation {Operation} for {ComponentId} at {Hostname}: pid={PlayerId}",
            operation,
            _heosAudioComponent.Id,
            _heosAudioComponent.Hostname,
            _heosAudioComponent.PlayerId);
    }
}
