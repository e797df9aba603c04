/*
 * Asynchronously finds the MAC address string for a host name or IP address.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Infrastructure.Network;

public interface INetworkService
{
    Task<string> DetectMacAddressAsync(string hostNameOrIpAddress);
}
