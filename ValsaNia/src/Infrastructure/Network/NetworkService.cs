using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ValsaNia.Contracts.Infrastructure.Network;

namespace ValsaNia.Infrastructure.Network;

public class NetworkService : INetworkService
{
	[DllImport("iphlpapi.dll", ExactSpelling = true)]
	private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int physicalAddrLen);

	public async Task<string?> DetectMacAddressAsync(string hostNameOrIpAddress)
	{
		if(string.IsNullOrWhiteSpace(hostNameOrIpAddress))
		{
			return null;
		}

		return await Task.Run(() =>
		{
			try
			{
				IPAddress? resolvedAddress = null;

				// Try to parse as IP address first
				if(!IPAddress.TryParse(hostNameOrIpAddress, out resolvedAddress))
				{
					// If not an IP, try DNS resolution
					try
					{
						var hostEntry = Dns.GetHostEntry(hostNameOrIpAddress);
						// Get the first IPv4 address
						foreach(var address in hostEntry.AddressList)
						{
							if(address.AddressFamily == AddressFamily.InterNetwork)
							{
								resolvedAddress = address;
								break;
							}
						}

						// Falls back to the first address of any family, which the IPv4 check
						// below then rejects.
						if(resolvedAddress == null && hostEntry.AddressList.Length > 0)
						{
							resolvedAddress = hostEntry.AddressList[0];
						}
					}
					catch
					{
						// Failed to resolve hostname
						return null;
					}
				}

				if(resolvedAddress == null || resolvedAddress.AddressFamily != AddressFamily.InterNetwork)
				{
					// ARP only works with IPv4
					return null;
				}

				// Try to ping the device first to ensure it's in the ARP cache
				using(var ping = new Ping())
				{
					try
					{
						ping.Send(resolvedAddress, 1000);
					}
					catch
					{
						// Ping failure is not necessarily a problem - the device might block pings
						// but still be in the ARP cache from previous communications
					}
				}

				// Now query the ARP cache
				var macAddr = new byte[6];
				var macAddrLen = macAddr.Length;
				
				// GetAddressBytes returns network order; reading it with BitConverter on a
				// little-endian machine yields the int layout the native call expects. A source
				// address of 0 lets the system pick the interface.
				var result = SendARP(BitConverter.ToInt32(resolvedAddress.GetAddressBytes(), 0), 0, macAddr, ref macAddrLen);

				if(result != 0)
				{
					// ARP query failed - device might not be on local network or not in ARP cache
					return null;
				}

				// Convert MAC address to standard format (AA:BB:CC:DD:EE:FF)
				return BitConverter.ToString(macAddr).Replace("-", ":");
			}
			catch
			{
				return null;
			}
		});
	}
}
