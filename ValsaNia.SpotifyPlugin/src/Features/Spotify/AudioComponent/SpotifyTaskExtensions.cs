/*
 * Wraps tasks from the Spotify capabilities so that any exception is caught, reported as a
 * SpotifyErrorOccured notification through the owning component's NotificationService, and not
 * rethrown. The three overloads differ only in what a failed task yields: nothing, default(T), or
 * a value supplied by the caller, which search uses for its empty results.
 */
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

internal static class SpotifyTaskExtensions
{
    public static async Task WithErrorHandling(this Task task, SpotifyAudioComponent audioComponent)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Notify is awaited inside the catch, so an exception thrown by Notify itself still
            // reaches the caller.
            await audioComponent.NotificationService.Notify(new SpotifyErrorOccured(ex));
        }
    }

    public static async Task<T> WithErrorHandling<T>(this Task<T> task, SpotifyAudioComponent audioComponent)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await audioComponent.NotificationService.Notify(new SpotifyErrorOccured(ex));
            // On failure this returns default(T): null for reference types, zero for numbers.
            return default!;
        }
    }

    public static async Task<T> WithErrorHandlingOrDefault<T>(this Task<T> task, SpotifyAudioComponent audioComponent, T defaultValue)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await audioComponent.NotificationService.Notify(new SpotifyErrorOccured(ex));
            return defaultValue;
        }
    }
}
