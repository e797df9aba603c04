using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   /// <summary>
   /// Keeps the registered BluOS players in step with the saved favourites.
   /// </summary>
   internal interface IBluOSPlayerRegistrar
   {
      void UpdateRegistrations();
   }

   /// <summary>
   /// Finds the addresses of BluOS players on the network.
   /// </summary>
   internal interface IBluOSEndpointResolver
   {
      Task<IReadOnlyList<Uri>> ResolveAsync(CancellationToken cancellationToken);
   }

   /// <summary>
   /// Reads the identity of the BluOS player at one address.
   /// </summary>
   internal interface IBluOSDeviceProbe
   {
      Task<BluOSDeviceIdentity> ReadAsync(Uri endpoint, CancellationToken cancellationToken);
   }
}
