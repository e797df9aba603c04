/*
 * Keeps running usage statistics across sessions in the secret store under one name. Each start
 * bumps the session count. Each shutdown records the session's length, folds it into the average,
 * and logs the totals with the current UI theme. Both handlers read, modify and write back the
 * same stored ApplicationStatistics, creating a fresh one when nothing is stored. The in-memory
 * start time links the start handler to the shutdown one.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.Telemetry;

/// <summary>
/// Collects and logs local application usage telemetry such as session count, session
/// duration and active UI theme.
/// </summary>
internal partial class TelemetryFeature : IFeature,
    INotificationListner<ApplicationStartedNotification>,
    INotificationListner<ApplicationShutdownNotification>
{
    public TelemetryFeature(
        ISecretService secretService,
        IGeneralUserSettings generalUserSettings,
        INotificationService notificationService,
        ILogger<TelemetryFeature> logger)
    {
        _secretService = secretService;
        _generalUserSettings = generalUserSettings;
        _logger = logger;
        // Registration happens here rather than in ActivateAsync, so notifications arrive from
        // construction on; both activation methods do nothing.
        notificationService.RegisterListener(this, keepReferenceAlive: false);
    }

    public string DisplayName => "Telemetry";

    public Task ActivateAsync()
    {
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    public Task HandleNotification(ApplicationStartedNotification notification)
    {
        // Set before the try, so the shutdown handler can still measure the session if storing the
        // count fails.
        _sessionStartedAt = DateTime.UtcNow;

        try
        {
            var statistics = _secretService.Get<ApplicationStatistics>(ApplicationStatisticsSecretName) ?? new ApplicationStatistics();
            statistics.SessionCount++;
            _secretService.Set(ApplicationStatisticsSecretName, statistics);

            _logger.LogInformation(
                "Application session started. SessionCount={SessionCount}",
                statistics.SessionCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record application start telemetry.");
        }

        return Task.CompletedTask;
    }

    public Task HandleNotification(ApplicationShutdownNotification notification)
    {
        try
        {
            var statistics = _secretService.Get<ApplicationStatistics>(ApplicationStatisticsSecretName) ?? new ApplicationStatistics();

            // Without a recorded start, the duration and average stay unchanged, but the
            // statistics are still saved and logged.
            if (_sessionStartedAt.HasValue)
            {
                var sessionDuration = DateTime.UtcNow - _sessionStartedAt.Value;
                statistics.LastSessionDuration = sessionDuration;

                // Running mean example: with 3 sessions, a 10-minute average and a 16-minute
                // session, the rebuilt total is 20 minutes and the new average is (20 + 16) / 3 =
                // 12 minutes. The Max guard treats a count of 0 as 1, so the division never hits
                // zero and the average becomes this session's length.
                var sessionCount = Math.Max(statistics.SessionCount, 1);
                var totalTicks = statistics.AverageSessionLength.Ticks * (sessionCount - 1);
                statistics.AverageSessionLength = TimeSpan.FromTicks((totalTicks + sessionDuration.Ticks) / sessionCount);
            }

            _secretService.Set(ApplicationStatisticsSecretName, statistics);

            _logger.LogInformation(
                "Application session stopped. SessionCount={SessionCount}, LastSessionDuration={LastSessionDuration}, AverageSessionLength={AverageSessionLength}, UiTheme={UiTheme}",
                statistics.SessionCount,
                statistics.LastSessionDuration,
                statistics.AverageSessionLength,
                _generalUserSettings.Theme);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record application shutdown telemetry.");
        }

        return Task.CompletedTask;
    }
}
