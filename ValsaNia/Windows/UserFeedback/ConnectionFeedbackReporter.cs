using Microsoft.Extensions.DependencyInjection;
using Sentry;
using ValsaNia.Infrastructure;

namespace ValsaNia.Features.UserFeedback.Services;

/// <summary>
/// Sends the feedback dialog's report (no device connected this run) to Sentry, as the program reports missing
/// product information (a no-op while the SDK is not initialised).
/// </summary>
internal sealed class ConnectionFeedbackReporter : IConnectionFeedbackReporter
{
    public void ReportFailedToConnect(string brand, string model, string feedbackText) =>
        SentrySdk.CaptureMessage($"Failed to connect: {brand} / {model}", scope =>
        {
            scope.SetTag("event_type", "failed_to_connect");
            scope.SetTag("brand", brand);
            scope.SetTag("model", model);
            scope.SetExtra("feedback", feedbackText);
        }, SentryLevel.Info);
}

internal class UserFeedbackServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services) =>
        services.AddSingleton<IConnectionFeedbackReporter, ConnectionFeedbackReporter>();
}
