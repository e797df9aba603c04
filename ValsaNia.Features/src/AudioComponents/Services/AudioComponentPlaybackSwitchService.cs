using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.Settings;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Moves playback along when the user switches music players, as the general settings
/// StopPlaybackOnPreviousPlayer and ResumePlaybackOnNewPlayer ask (only the exact text "True"
/// turns either on).
/// </summary>
internal sealed class AudioComponentPlaybackSwitchService(
    IUserSettings settings,
    IAudioComponentCapabilitiesResolver capabilities,
    ILogger<AudioComponentPlaybackSwitchService> logger)
{
    /// <summary>
    /// Pauses the previous player when asked to, and returns true when playback should start on the
    /// new player once it is connected.
    /// </summary>
    public async Task<bool> PrepareAsync(IAudioComponent? previous, string? componentId, Func<bool> stillCurrent)
    {
        // The first selection, and a reselection of the same player, have nothing to switch from.
        if (previous is null || componentId is null || previous.Id == componentId)
            return false;
        if (settings.GetValue(InternalUserSettingKeys.StopPlaybackOnPreviousPlayer) == bool.TrueString
            && capabilities.GetCapabilitiesFor(previous).FindCapability<IPlaybackControlCapability>() is { } playback)
        {
            // A failed pause is logged so the new player can still be started.
            try { await playback.Pause(); }
            catch (Exception error) { logger.LogWarning(error, "Failed to stop playback on previous player."); }
        }
        return stillCurrent()
            && settings.GetValue(InternalUserSettingKeys.ResumePlaybackOnNewPlayer) == bool.TrueString;
    }

    /// <summary>Starts playback on the newly selected player while the switch is still current.</summary>
    public async Task ResumeAsync(IAudioComponent component, Func<bool> stillCurrent)
    {
        if (capabilities.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>() is not { } playback
            || !stillCurrent())
            return;
        try { await playback.Play(); }
        catch (Exception error) { logger.LogWarning(error, "Failed to resume playback on new player."); }
    }
}
