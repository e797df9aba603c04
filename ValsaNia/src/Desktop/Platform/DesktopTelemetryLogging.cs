/*
 * Builds the app's logger factory. A local file logger is always added; when remote telemetry is
 * on, Sentry error reporting and a Serilog sink that forwards information-level logs to Sentry are
 * added too. The returned wrapper owns both the factory and the Sentry handle and disposes them
 * together, once.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Sentry.Serilog;
using Serilog;
using Microsoft.Extensions.Logging;
using ValsaNia.Features.Telemetry;

namespace ValsaNia.Desktop.Platform;

internal static class DesktopTelemetryLogging
{
    /// <summary>
    /// Describes this installation to telemetry: the user id and name, a fixed platform label, the
    /// host OS kind and description, and a release tag that joins the product name with the
    /// assembly's informational version.
    /// </summary>
    internal static TelemetryIdentity Identity(ValsaNia.Contracts.Features.ErrorHandling.IUserIdentityService identity) =>
        new(identity.GeneratedUserId, identity.GeneratedUsername, "mac",
            OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsWindows() ? "windows" : "unknown",
            RuntimeInformation.OSDescription,
            "ValsaNia@" + typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion,
            "Release");

    public static ILoggerFactory Create(DesktopPaths paths, bool extended,
        ValsaNia.Contracts.Features.ErrorHandling.IUserIdentityService identity, bool remote)
    {
        IDisposable? sentry = null;
        try
        {
            if (remote)
            {
                sentry = Sentry.SentrySdk.Init(options => ValsaNia.Features.Telemetry.SentryTelemetryConfiguration.Configure(options, Identity(identity)));
                // Setting the user on the scope tags later Sentry events with this installation's
                // id and name.
                Sentry.SentrySdk.ConfigureScope(scope => scope.User = new Sentry.SentryUser { Id = identity.GeneratedUserId, Username = identity.GeneratedUsername });
            }
            var factory = LoggerFactory.Create(builder =>
            {
                // Debug is the minimum level for the whole factory, and the file provider receives
                // the extended-logging flag.
                builder.SetMinimumLevel(LogLevel.Debug).AddProvider(new LocalFileLoggerProvider(paths.LogDirectory, extended));
                // This Serilog logger passes only Information and above to Sentry, and dispose:
                // true makes the factory dispose it.
                if (remote) builder.AddSerilog(new LoggerConfiguration().MinimumLevel.Information().WriteTo.Sentry().CreateLogger(), dispose: true);
            });
            if (remote) factory.CreateLogger("Telemetry").LogInformation("Sentry initialized successfully. ApplicationPlatform=mac, HostOs={HostOs}", Identity(identity).HostOs);
            return new OwnedLoggerFactory(factory, sentry);
        }
        catch
        {
            // If setup fails after Sentry was started, the SDK handle is disposed before the
            // exception is rethrown, so no partly built telemetry is left running.
            sentry?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Wraps the factory so that disposing the logger factory also disposes the Sentry SDK handle.
    /// </summary>
    private sealed class OwnedLoggerFactory(ILoggerFactory factory, IDisposable? sentry) : ILoggerFactory
    {
        private int disposed;

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => factory.CreateLogger(categoryName);
        public void AddProvider(ILoggerProvider provider) => factory.AddProvider(provider);
        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose call on any thread go on to dispose
            // the factory and then Sentry.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            factory.Dispose();
            sentry?.Dispose();
        }
    }
}
