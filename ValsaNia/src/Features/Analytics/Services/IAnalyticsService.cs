/*
 * Declares how each executed command is reported to analytics.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Analytics.Services;

internal interface IAnalyticsService
{
    void TrackCommandExecution(ICommand command);
}
