/*
 * Configures the Sentry SDK from a TelemetryIdentity. It sets the release and environment, turns
 * on logs and full trace sampling, and installs two hooks. The log hook drops low-level or
 * suppressed logs and stamps the rest with user and host details. The event hook attaches the user
 * and architecture tags to each error event.
 */
using Sentry;
using System.Runtime.InteropServices;
namespace ValsaNia.Features.Telemetry;

public sealed record TelemetryIdentity(string UserId, string Username, string ApplicationPlatform, string HostOs, string OsVersion, string Release, string Environment);

public static class SentryTelemetryConfiguration
{
    public static void Configure(SentryOptions options, TelemetryIdentity identity)
    {
        options.Dsn = "<SENTRY_DSN>";
        options.Environment = identity.Environment;
        options.Release = identity.Release;
        options.EnableLogs = true;
        // A rate of 1 samples every transaction.
        options.TracesSampleRate = 1;
        options.IsGlobalModeEnabled = true;
        options.SendDefaultPii = false;
        options.ShutdownTimeout = TimeSpan.FromSeconds(2);
        options.AddExceptionFilterForType<TaskCanceledException>();
        options.SetBeforeSendLog(log =>
        {
            // Returning null drops the log: this happens for anything at Debug or below, and for
            // any log whose suppress attribute is the boolean true.
            if (log.Level <= SentryLogLevel.Debug || (log.TryGetAttribute("suppress", out var suppress) && suppress is true)) return null;
            log.SetAttribute("my.userid", identity.UserId);
            log.SetAttribute("my.username", identity.Username);
            log.SetAttribute("my.osversion", identity.OsVersion);
            log.SetAttribute("application_platform", identity.ApplicationPlatform);
            // These defaults are written only when the log lacks the attribute; for example, a
            // HostOs of macos becomes macOS, while linux passes through unchanged.
            if (!log.TryGetAttribute("os.name", out _)) log.SetAttribute("os.name", identity.HostOs switch { "macos" => "macOS", "windows" => "Windows", _ => identity.HostOs });
            if (!log.TryGetAttribute("os.version", out _)) log.SetAttribute("os.version", Environment.OSVersion.Version.ToString());
            if (!log.TryGetAttribute("host.arch", out _)) log.SetAttribute("host.arch", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
            if (!log.TryGetAttribute("process.arch", out _)) log.SetAttribute("process.arch", RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
            return log;
        });
        // User is replaced on every event and the host.arch tag is always reset, but
        // Device.Architecture is filled only when it is empty.
        options.SetBeforeSend((item, _) => { item.User = new() { Id = identity.UserId, Username = identity.Username }; item.SetTag("application_platform", identity.ApplicationPlatform); item.Contexts.Device.Architecture ??= RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(); item.SetTag("host.arch", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()); item.SetTag("process.arch", RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()); return item; });
    }
}
