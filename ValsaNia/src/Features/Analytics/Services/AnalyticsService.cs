/*
 * Implements command-execution tracking with an empty body, so calls have no effect.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Analytics.Services;

internal class AnalyticsService : IAnalyticsService
{
    public void TrackCommandExecution(ICommand command)
    {
    }
}
