/*
 * Connects to a BluOS endpoint and reads brand, model, name and MAC address. It rejects the device
 * unless brand and model are present and the MAC has exactly 12 hex digits.
 */
using Blu4Net;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   internal sealed record BluOSDeviceIdentity(string Brand, string Model, string Name, string MacAddress);

   internal sealed class BluOSDeviceProbe : IBluOSDeviceProbe
   {
      public async Task<BluOSDeviceIdentity> ReadAsync(Uri endpoint, CancellationToken cancellationToken)
      {
         var player = await BluPlayer.Connect(endpoint, CultureInfo.InvariantCulture, cancellationToken);
         var brand = player.Brand?.Trim() ?? "";
         var model = player.ModelName?.Trim() ?? "";
         var macAddress = player.MacAddress?.Trim() ?? "";
         if (string.IsNullOrEmpty(brand)
             || string.IsNullOrEmpty(model)
             || new string(macAddress.Where(Uri.IsHexDigit).ToArray()).Length != 12)
         {
            throw new InvalidDataException("The address did not return a valid BluOS device identity.");
         }

         if (model.StartsWith(brand + " ", StringComparison.OrdinalIgnoreCase))
            model = model[(brand.Length + 1)..].Trim();

         // A null device name falls back to the trimmed model.
         return new BluOSDeviceIdentity(brand, model, player.Name?.Trim() ?? model, macAddress);
      }
   }
}
