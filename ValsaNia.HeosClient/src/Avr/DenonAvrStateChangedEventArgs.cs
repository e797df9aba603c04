namespace ValsaNia.HeosClient.Avr;

/// <summary>
/// Payload for <see cref="DenonAvr.StateChanged"/>.
/// <para>
/// <see cref="ChangedFields"/> flags which snapshot properties were
/// refreshed. <see cref="IsInvalidation"/> marks an event that makes the
/// entire snapshot stale.
/// </para>
/// </summary>
public sealed class DenonAvrStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Only this assembly can construct the payload, so callers never build events; every property
    /// is fixed at construction and stays as passed.
    /// </summary>
    internal DenonAvrStateChangedEventArgs(DenonAvrStateFields changedFields,
        DenonPowerState powerState,
        double? masterVolumeDb,
        double? maximumMasterVolumeDb,
        bool? isMuted,
        string? inputSourceToken,
        long connectionId,
        bool isInvalidation)
    {
        // Plain copy of each argument; no field is validated or derived, so a null volume, mute or
        // input token reaches handlers as "unknown".
        ChangedFields = changedFields;
        PowerState = powerState;
        MasterVolumeDb = masterVolumeDb;
        MaximumMasterVolumeDb = maximumMasterVolumeDb;
        IsMuted = isMuted;
        InputSourceToken = inputSourceToken;
        // Lets a handler match the snapshot to the connection that produced it, since the same AVR
        // may be reached over several connections in turn.
        ConnectionId = connectionId;
        IsInvalidation = isInvalidation;
    }

    /// <summary>Bitmask of which snapshot properties this event refreshed.</summary>
    public DenonAvrStateFields ChangedFields { get; }

    /// <summary>Current power state in the post-change snapshot.</summary>
    public DenonPowerState PowerState { get; }

    /// <summary>Master volume in dB in the post-change snapshot, or null if unknown.</summary>
    public double? MasterVolumeDb { get; }

    /// <summary>Maximum master volume allowed by the AVR, or null if unknown.</summary>
    public double? MaximumMasterVolumeDb { get; }

    /// <summary>True if the AVR is muted in the post-change snapshot, or null if unknown.</summary>
    public bool? IsMuted { get; }

    /// <summary>
    /// Current input source token, or null if unknown.
    /// </summary>
    public string? InputSourceToken { get; }

    /// <summary>
    /// Id of the connection that produced this snapshot.
    /// </summary>
    public long ConnectionId { get; }

    /// <summary>
    /// True if this event marks the entire snapshot as stale.
    /// </summary>
    public bool IsInvalidation { get; }
}
