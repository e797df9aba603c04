/*
 * Plain data holder for session counts and session timings; durations start at zero.
 */
using System;

namespace ValsaNia.Features.Telemetry;

internal class ApplicationStatistics
{
    public int SessionCount { get; set; }

    public TimeSpan LastSessionDuration { get; set; } = TimeSpan.Zero;

    public TimeSpan AverageSessionLength { get; set; } = TimeSpan.Zero;
}
