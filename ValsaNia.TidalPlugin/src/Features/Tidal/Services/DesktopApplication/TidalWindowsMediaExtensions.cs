/*
 * Wraps awaited Windows media operations so that a failure is logged as a warning, only when
 * extended logging is on, and is never thrown. The plain overload reports true or false; the
 * generic one returns the operation's result, or defaultValue on failure, which is default(T)
 * unless a caller passes one.
 */
using Microsoft.Extensions.Logging;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

internal static class TidalWindowsMediaExtensions
{
    public static async Task<bool> WithErrorHandling(this Task task, ILogger logger, bool extendedLoggingEnabled)
    {
        try
        {
            await task.ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            if (extendedLoggingEnabled)
            {
                logger.LogWarning(ex, "Tidal Windows Media command failed.");
            }
            return false;
        }
    }

    public static async Task<T?> WithErrorHandling<T>(this Task<T> task, ILogger logger, bool extendedLoggingEnabled, T? defaultValue = default)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (extendedLoggingEnabled)
            {
                logger.LogWarning(ex, "Tidal Windows Media query failed.");
            }
            return defaultValue;
        }
    }
}
