/*
 * Keeps usage statistics across runs. On application start it records the start time and
 * increments a stored session count; on shutdown it stores this session's duration and folds it
 * into a running average. The statistics object is read from and written back to the secret
 * service under one name each time, and any failure there is logged as a warning rather than
 * thrown.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.Telemetry
{
    internal partial class TelemetryFeature : IFeature, INotificationListner<ApplicationStartedNotification>, INotificationListner<ApplicationShutdownNotification>
    {
        public TelemetryFeature(ISecretService secretService, IGeneralUserSettings generalUserSettings, INotificationService notificationService, ILogger<TelemetryFeature> logger)
        {
            _secretService = secretService;
            _generalUserSettings = generalUserSettings;
            _logger = logger;

            notificationService.RegisterListener(this, false);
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
            // Set before the try block so shutdown can still measure this session even if updating
            // the stored count fails.
            _sessionStartedAt = DateTime.UtcNow;

            try
            {
                // When Get returns null, a fresh statistics object is used and counting starts
                // from zero.
                ApplicationStatistics statistics = _secretService.Get<ApplicationStatistics>(ApplicationStatisticsSecretName) ?? new ApplicationStatistics();
                statistics.SessionCount += 1;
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
                ApplicationStatistics statistics = _secretService.Get<ApplicationStatistics>(ApplicationStatisticsSecretName) ?? new ApplicationStatistics();

                // Without a start notification there is no duration; the stored statistics are
                // then written back unchanged and only logged.
                if (_sessionStartedAt != null)
                {
                    TimeSpan sessionDuration = DateTime.UtcNow - _sessionStartedAt.Value;
                    statistics.LastSessionDuration = sessionDuration;

                    // SessionCount already includes this session from start, so the old average
                    // covers count minus one sessions. Example: count 3, average 10 min, session
                    // 16 min gives (10×2+16)/3 = 12 min. Max guards a count of zero, where the
                    // average becomes this session's length; tick division truncates.
                    int previousSessions = Math.Max(statistics.SessionCount, 1);
                    long totalTicks = (statistics.AverageSessionLength.Ticks * (previousSessions - 1)) + sessionDuration.Ticks;
                    statistics.AverageSessionLength = TimeSpan.FromTicks(totalTicks / previousSessions);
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
}
