namespace ValsaNia.Contracts.Features.ConnectionManagement;

/// <summary>
/// The first four values describe in-place reconnects and the last three describe address
/// discovery. Add new values at the end so the existing numbers do not shift.
/// </summary>
public enum ConnectionRecoveryPhase
{
    Connecting,
    Reconnecting,
    Unreachable,
    Failed,
    // Discovery phases (UPnP address recovery)
    Searching,
    Found,
    NotFound
}
