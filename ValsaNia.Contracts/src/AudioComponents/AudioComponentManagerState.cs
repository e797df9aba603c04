/*
 * Immutable snapshots of a managed component's status and reference count, with the count held by
 * each named acquirer.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public sealed record AudioComponentManagerState(
    string ComponentId,
    string Brand,
    string Model,
    AudioComponentStatus Status,
    int ReferenceCount,
    AudioComponentAcquirerState[] AcquiredBy);

public sealed record AudioComponentAcquirerState(
    string Name,
    int ReferenceCount);
