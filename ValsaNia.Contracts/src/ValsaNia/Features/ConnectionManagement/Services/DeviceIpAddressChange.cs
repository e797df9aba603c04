/*
 * A favorite device's old and new IP addresses, and whether its connection restarted.
 */
namespace ValsaNia.Features.ConnectionManagement.Services;

public sealed record DeviceIpAddressChange(
    Contracts.Features.FavoriteDevices.FavoriteDevice Device,
    string OldIpAddress,
    string NewIpAddress,
    bool ConnectionRestarted);
