/*
 * Locates BluOS endpoints with mDNS. It keeps local adapters that are up, support multicast, are
 * not loopback and have IPv4. It queries "_musc._tcp.local." on those adapters and turns each
 * answering host into an http Uri. Adapter listing and the query are supplied as delegates: the
 * public constructor uses the system adapters and Zeroconf, and the internal one accepts
 * replacements.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Zeroconf;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   internal sealed class BluOSEndpointResolver : IBluOSEndpointResolver
   {
      private readonly Func<NetworkInterface[]> getNetworkInterfaces;
      private readonly Func<NetworkInterface[], CancellationToken, Task<IReadOnlyList<IZeroconfHost>>> resolveHosts;
      private readonly ILogger<BluOSEndpointResolver> logger;

      public BluOSEndpointResolver(ILogger<BluOSEndpointResolver>? logger = null)
       : this(NetworkInterface.GetAllNetworkInterfaces, ResolveHostsAsync, logger) { }

      internal BluOSEndpointResolver(
       Func<NetworkInterface[]> getNetworkInterfaces,
       Func<NetworkInterface[], CancellationToken, Task<IReadOnlyList<IZeroconfHost>>> resolveHosts,
       ILogger<BluOSEndpointResolver>? logger = null)
      {
         this.getNetworkInterfaces = getNetworkInterfaces;
         this.resolveHosts = resolveHosts;
         this.logger = logger!;
      }

      public async Task<IReadOnlyList<Uri>> ResolveAsync(CancellationToken cancellationToken)
      {
         cancellationToken.ThrowIfCancellationRequested();
         var adapters = new List<NetworkInterface>();
         foreach (var adapter in getNetworkInterfaces())
         {
            cancellationToken.ThrowIfCancellationRequested();
            // Reading adapter properties can throw NetworkInformationException; such an adapter is
            // skipped and logged at debug level.
            try
            {
               if (adapter.OperationalStatus != OperationalStatus.Up
                 || !adapter.SupportsMulticast
                 || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback
                 || !adapter.Supports(NetworkInterfaceComponent.IPv4))
               {
                  continue;
               }

               var ipvProperties = adapter.GetIPProperties().GetIPv4Properties();
               if (ipvProperties is null)
                  continue;

               adapters.Add(adapter);
            }
            catch (NetworkInformationException exception)
            {
               logger?.LogDebug(
                 exception,
                 "Skipping a network adapter whose IPv4 settings could not be read during BluOS discovery.");
            }
         }

         cancellationToken.ThrowIfCancellationRequested();
         // With no usable adapters, no query is sent and an empty list is returned.
         if (adapters.Count == 0)
            return Array.Empty<Uri>();

         var hosts = await resolveHosts(adapters.ToArray(), cancellationToken);
         // Hosts without an IP address are dropped. The port comes from the host's
         // "_musc._tcp.local." service record, or 11000 if there is none. Distinct removes
         // repeats, such as one host that answered on two adapters.
         return hosts.Where(host => !string.IsNullOrWhiteSpace(host.IPAddress))
             .Select(host => new UriBuilder(
               Uri.UriSchemeHttp,
               host.IPAddress,
               host.Services.TryGetValue("_musc._tcp.local.", out var service) ? service.Port : 11000).Uri)
             .Distinct()
             .ToArray();
      }

      private static Task<IReadOnlyList<IZeroconfHost>> ResolveHostsAsync(NetworkInterface[] adapters, CancellationToken cancellationToken)
      {
         // Scans for 3 seconds with 1 retry and a 2000 ms retry delay, without a per-host
         // callback, and sends only on the filtered adapters.
         return ZeroconfResolver.ResolveAsync(
          "_musc._tcp.local.",
          TimeSpan.FromSeconds(3),
          1,
          2000,
          null,
          cancellationToken,
          adapters);
      }
   }
}
