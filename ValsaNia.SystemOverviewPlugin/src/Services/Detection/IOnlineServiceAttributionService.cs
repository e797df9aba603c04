/*
 * Declares an asynchronous contract that takes registered audio components and manually added
 * nodes and returns a read-only list of online service attributions, cancellable through the
 * passed token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal interface IOnlineServiceAttributionService
{
    Task<IReadOnlyList<OnlineServiceAttribution>> AttributeAsync(
        IReadOnlyList<AudioComponentRegistration> audioComponents,
        IReadOnlyList<ManualNodeModel> manualNodes,
        CancellationToken ct);
}
