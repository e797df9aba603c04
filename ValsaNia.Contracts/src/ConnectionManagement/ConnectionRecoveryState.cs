/*
 * Recovery progress for one component; NewHostname stays null unless supplied.
 */
namespace ValsaNia.Contracts.Features.ConnectionManagement;

public sealed record ConnectionRecoveryState(
    string ComponentId,
    string DeviceName,
    string CurrentHostname,
    ConnectionRecoveryPhase Phase,
    string? NewHostname = null);
