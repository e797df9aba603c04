using Sentry;

namespace ValsaNia.Infrastructure;

/// <summary>
/// Error reporting of the Windows program: an unhandled exception goes to Sentry (a no-op while the SDK is not
/// initialised, which is the case unless a DSN is configured).
/// </summary>
internal static class SentryBootstrapper
{
    public static void RegisterException(Exception exception) => SentrySdk.CaptureException(exception);
}
