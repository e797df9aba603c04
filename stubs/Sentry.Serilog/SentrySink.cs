// Stand-in for the Sentry.Serilog package (not served by NuGet): WriteTo.Sentry() adds a sink that hands each Serilog event
// to the Sentry SDK initialised by the caller: errors and above as Sentry events, lower levels as breadcrumbs. It sends
// nothing while the SDK is not initialised (remote telemetry off).
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public sealed class SentrySink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            if (logEvent.Level >= LogEventLevel.Error)
            {
                var sentryEvent = logEvent.Exception is null ? new SentryEvent { Message = message } : new SentryEvent(logEvent.Exception) { Message = message };
                sentryEvent.Level = logEvent.Level == LogEventLevel.Fatal ? SentryLevel.Fatal : SentryLevel.Error;
                SentrySdk.CaptureEvent(sentryEvent);
            }
            else
            {
                SentrySdk.AddBreadcrumb(message, level: logEvent.Level == LogEventLevel.Warning ? BreadcrumbLevel.Warning
                    : logEvent.Level == LogEventLevel.Information ? BreadcrumbLevel.Info : BreadcrumbLevel.Debug);
            }
        }
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration configuration) =>
            configuration.Sink(new global::Sentry.Serilog.SentrySink());
    }
}
