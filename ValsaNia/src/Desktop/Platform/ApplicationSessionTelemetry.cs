using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.Telemetry;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Counts sessions and their length in the secret store and logs them, as the Windows telemetry
/// feature does on start and shutdown.
/// </summary>
internal sealed class ApplicationSessionTelemetry(ISecretService secrets, IGeneralUserSettings settings, ILogger logger)
{
    private const string StatisticsSecretName = "ApplicationStatistics";
    private DateTime? startedAt;

    public void Start()
    {
        // The start time is taken before the store is touched, so the duration is still measured
        // if recording the start fails.
        startedAt = DateTime.UtcNow;
        try
        {
            var statistics = secrets.Get<ApplicationStatistics>(StatisticsSecretName) ?? new ApplicationStatistics();
            statistics.SessionCount += 1;
            secrets.Set(StatisticsSecretName, statistics);
            logger.LogInformation("Application session started. SessionCount={SessionCount}", statistics.SessionCount);
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "Failed to record application start telemetry.");
        }
    }

    /// <summary>
    /// A stop without a start records no duration.
    /// </summary>
    public void Stop()
    {
        try
        {
            var statistics = secrets.Get<ApplicationStatistics>(StatisticsSecretName) ?? new ApplicationStatistics();
            if (startedAt is { } started)
            {
                var duration = DateTime.UtcNow - started;
                statistics.LastSessionDuration = duration;
                // SessionCount already includes this session, so this is a running mean. For
                // example, an average of 10 min over 2 earlier sessions, a count of 3 and a 16 min
                // session give (10·2+16)/3 = 12 min. Max guards a count of 0, which then divides
                // by 1.
                var sessions = Math.Max(statistics.SessionCount, 1);
                statistics.AverageSessionLength = TimeSpan.FromTicks((statistics.AverageSessionLength.Ticks * (sessions - 1) + duration.Ticks) / sessions);
            }
            // Saved even when there was no start, so the store is written on every stop.
            secrets.Set(StatisticsSecretName, statistics);
            logger.LogInformation("Application session stopped. SessionCount={SessionCount}, LastSessionDuration={LastSessionDuration}, UiTheme={UiTheme}",
                statistics.SessionCount, statistics.LastSessionDuration, settings.Theme);
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "Failed to record application shutdown telemetry.");
        }
    }
}
