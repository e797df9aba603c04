namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// The first three values mean the request was accepted; the rest mean nothing took effect at the
/// amplifier.
/// </summary>
public enum VolumeAdjustmentOutcome
{
    /// <summary>Accepted outright.</summary>
    Applied,
    /// <summary>Accepted, but merged into (or superseded by) a newer request already queued.</summary>
    Coalesced,
    /// <summary>Accepted, at the limit it was clamped to.</summary>
    Clamped,
    /// <summary>The channel did not answer within the wait.</summary>
    TimedOut,
    /// <summary>No session to talk to.</summary>
    Disconnected,
    /// <summary>The amplifier refused the command itself.</summary>
    Rejected,
    /// <summary>Already at the limit — nothing was sent.</summary>
    NoOp,
    /// <summary>Every attempt ended unknown; nothing was applied.</summary>
    Failed,
}
