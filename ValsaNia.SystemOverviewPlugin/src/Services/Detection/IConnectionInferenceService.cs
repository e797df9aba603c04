/*
 * Contract for deriving connections from the known audio components and manual nodes, given the
 * connections that already exist.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal interface IConnectionInferenceService
{
    /// <summary>
    /// The result is a read-only list, and the token lets a caller stop a long inference.
    /// </summary>
    Task<IReadOnlyList<ConnectionModel>> InferConnectionsAsync(
        IReadOnlyList<AudioComponentRegistration> audioComponents,
        IReadOnlyList<ManualNodeModel> manualNodes,
        IReadOnlyList<ConnectionModel> existingConnections,
        CancellationToken ct);
}
