/*
 * Keeps per-user application statistics across runs. On start it increments the session count and
 * remembers the UTC start time. On shutdown it records the session length and folds it into a
 * running average. Statistics are read and written through the secret service under one name, and
 * any failure is logged as a warning instead of propagating.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ValsaNia.Features.Telemetry;

internal class TelemetryFeature : IInternalFeature
	, INotificationListner<ApplicationStartedNotification>
	, INotificationListner<ApplicationShutdownNotification>
{
	private const string ApplicationStatisticsSecretName = "as";

	private readonly ISecretService _secretService;
	private readonly ILogger<TelemetryFeature> _logger;
	/// <summary>
	/// Null until a start notification arrives. Shutdown leaves the duration fields unchanged while
	/// it is null but still saves the statistics.
	/// </summary>
	private DateTime? _sessionStartedAt;

	public TelemetryFeature(
		ISecretService secretService,
		INotificationService notificationService,
		ILogger<TelemetryFeature> logger)
	{
		_secretService = secretService;
		_logger = logger;

		notificationService.RegisterListener(this);
	}

	public string DisplayName => "Telemetry";

	public Task ActivateAsync() => Task.CompletedTask;

	public Task DeactivateAsync() => Task.CompletedTask;

	public Task HandleNotification(ApplicationStartedNotification notification)
	{
		_sessionStartedAt = DateTime.UtcNow;

		try
		{
			var statistics = Load();
			statistics.SessionCount++;
			_secretService.Set(ApplicationStatisticsSecretName, statistics);

			_logger.LogInformation(
				"Application session started. SessionCount={SessionCount}",
				statistics.SessionCount);
		}
		catch(Exception exception)
		{
			_logger.LogWarning(exception, "Failed to record application start telemetry.");
		}

		return Task.CompletedTask;
	}

	public Task HandleNotification(ApplicationShutdownNotification notification)
	{
		try
		{
			var statistics = Load();

			if(_sessionStartedAt is { } startedAt)
			{
				var sessionDuration = DateTime.UtcNow - startedAt;
				statistics.LastSessionDuration = sessionDuration;

				// SessionCount already includes this session, because it was incremented at start,
				// so it serves as the divisor. Example: with an average of 10 min, a count now of
				// 3 and this session lasting 40 min, the total is 10 × 2 = 20, and (20 + 40) / 3 =
				// 20 min. Math.Max keeps the divisor at least 1 when the stored count is zero.
				var previousSessionCount = Math.Max(statistics.SessionCount, 1);
				var totalTicks = statistics.AverageSessionLength.Ticks * (previousSessionCount - 1);
				statistics.AverageSessionLength = TimeSpan.FromTicks((totalTicks + sessionDuration.Ticks) / previousSessionCount);
			}

			_secretService.Set(ApplicationStatisticsSecretName, statistics);

			_logger.LogInformation(
				"Application session stopped. SessionCount={SessionCount}, LastSessionDuration={LastSessionDuration}, AverageSessionLength={AverageSessionLength}",
				statistics.SessionCount,
				statistics.LastSessionDuration,
				statistics.AverageSessionLength);
		}
		catch(Exception exception)
		{
			_logger.LogWarning(exception, "Failed to record application shutdown telemetry.");
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Returns fresh, default statistics when nothing is stored under the name.
	/// </summary>
	private ApplicationStatistics Load() =>
		_secretService.Get<ApplicationStatistics>(ApplicationStatisticsSecretName) ?? new ApplicationStatistics();
}
