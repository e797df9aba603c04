using Blu4Net.Channel;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Provides error handling for Blu4Net tasks.
/// </summary>
internal static class BluOSTaskExtensions
{
    /// <summary>
    /// Awaits the task, ignoring communication exceptions and transitioning to error state for others.
    /// </summary>
    public static async Task WithErrorHandling(this Task task, BluOSAudioComponent audioComponent)
    {
        try
        {
            // Any exception other than BluChannelException puts the component into Error status;
            // the exception is not rethrown.
            await task.ConfigureAwait(false);
        }
        catch (BluChannelException)
        {
            // Communication exceptions are handled at the connection level
        }
        catch (Exception ex)
        {
            audioComponent.ChangeStatus(AudioComponentStatus.NotConnected, ex);
        }
    }

    /// <summary>
    /// Awaits the task and returns its default value on any exception; exception types in the
    /// exclusion list do not change the component's status.
    /// </summary>
    public static async Task<T?> WithErrorHandling<T>(this Task<T> task, BluOSAudioComponent audioComponent, params Type[] exceptionTypesToIgnore)
    {
        try
        {
            // The caller gets default for T on any failure, so null cannot be told apart from a
            // genuine null or default result.
            return await task.ConfigureAwait(false);
        }
        catch (BluChannelException)
        {
            // Communication exceptions are handled at the connection level
        }
        catch (Exception ex)
        {
            // Only exact type matches are ignored; a subclass of a listed type still sets Error
            // status.
            if (!exceptionTypesToIgnore.Contains(ex.GetType()))
                audioComponent.ChangeStatus(AudioComponentStatus.NotConnected, ex);
        }
        return default!;
    }

    /// <summary>
    /// Awaits the task, returning true on success or false if any exception occurs.
    /// </summary>
    public static async Task<bool> WithErrorHandlingSafe(this Task task, BluOSAudioComponent audioComponent)
    {
        try
        {
            await task.ConfigureAwait(false);
            // True means the task finished; false covers both channel faults and other faults, and
            // only the latter set Error status.
            return true;
        }
        catch (BluChannelException)
        {
            return false;
        }
        catch (Exception ex)
        {
            audioComponent.ChangeStatus(AudioComponentStatus.NotConnected, ex);
            return false;
        }
    }

    /// <summary>
    /// Awaits the task and returns its result, or the specified default value if an exception occurs.
    /// </summary>
    public static async Task<T?> WithErrorHandlingSafe<T>(this Task<T> task, BluOSAudioComponent audioComponent, T? defaultValue = default)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (BluChannelException)
        {
            // Channel faults return the fallback without touching status, since the connection
            // layer handles them.
            return defaultValue;
        }
        catch (Exception ex)
        {
            audioComponent.ChangeStatus(AudioComponentStatus.NotConnected, ex);
            return defaultValue;
        }
    }
}
