/*
 * Contract for a detector that discovers audio components of the types it declares and reports
 * each one through a callback.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal interface INodeDetector
{
    AudioComponentType[] SupportedTypes { get; }

    string DisplayName { get; }

    TimeSpan EstimatedDuration { get; }

    Task DetectAsync(Action<AudioComponentRegistration> onFound, CancellationToken ct);
}
