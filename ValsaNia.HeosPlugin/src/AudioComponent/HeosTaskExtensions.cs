/*
 * Wraps awaited HEOS tasks so that failures are caught instead of rethrown. The caller gets back
 * default, false or a supplied fallback instead. The exception is logged only while the
 * component's client reports a Connected state.
 */
namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

using ValsaNia.HeosClient.Connection;
using Microsoft.Extensions.Logging;

internal static class HeosTaskExtensions
{
    public static async Task WithErrorHandling(this Task task, HeosAudioComponent audioComponent)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HandleException(audioComponent, ex);
        }
    }

    public static async Task<T?> WithErrorHandling<T>(this Task<T> task, HeosAudioComponent audioComponent)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HandleException(audioComponent, ex);
            // With an unconstrained T, default is the type's own default, so a failed Task<int>
            // yields 0 rather than null and looks like a real 0.
            return default;
        }
    }

    /// <summary>
    /// Lets callers branch on the outcome: true after a successful await, false after any caught
    /// exception.
    /// </summary>
    public static async Task<bool> WithErrorHandlingSafe(this Task task, HeosAudioComponent audioComponent)
    {
        try
        {
            await task.ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            HandleException(audioComponent, ex);
            return false;
        }
    }

    public static async Task<T?> WithErrorHandlingSafe<T>(
        this Task<T> task,
        HeosAudioComponent audioComponent,
        T? defaultValue = default)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HandleException(audioComponent, ex);
            // Returns the caller's fallback, which itself falls back to default when omitted.
            return defaultValue;
        }
    }

    private static void HandleException(HeosAudioComponent audioComponent, Exception exception)
    {
        // A null client or any state other than Connected skips logging, so failures while
        // disconnected leave no warning at all.
        if (audioComponent.HeosClient?.ConnectionState != HeosConnectionState.Connected)
        {
            return;
        }

        audioComponent.Logger.LogWarning(
            exception,
            "HEOS operation failed for {ComponentId} while the CLI transport remains connected",
            audioComponent.Id);
    }
}
