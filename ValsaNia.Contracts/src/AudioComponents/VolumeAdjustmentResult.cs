using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents;

public sealed record VolumeAdjustmentResult(
    VolumeAdjustmentOutcome Outcome,
    double RequestedDb,
    double? AppliedDb = null,
    string? Reason = null) : IOperationResult
{
    /// <summary>
    /// Counts as success for Applied, Coalesced, Clamped and NoOp; any other outcome is a failure,
    /// so a new success outcome must be added here too.
    /// </summary>
    public bool IsSuccess => Outcome is
        VolumeAdjustmentOutcome.Applied or
        VolumeAdjustmentOutcome.Coalesced or
        VolumeAdjustmentOutcome.Clamped or
        VolumeAdjustmentOutcome.NoOp;

    /// <summary>
    /// Reason is exposed as the failure reason only on failure, so a note on a Clamped or NoOp
    /// result never reads as an error.
    /// </summary>
    string? IOperationResult.FailureReason => IsSuccess ? null : Reason;
}
