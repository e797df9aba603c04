/*
 * Finds BluOS devices in two ways: from a typed address, or by scanning with the endpoint
 * resolver. A scan probes each endpoint through the same address path. Each registration's id is
 * built from brand, model and MAC address, so the same device reached at two endpoints is reported
 * once. A scan reports each new device through a callback and always signals completion, whether
 * it succeeds, fails or is cancelled.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   internal sealed class BluOSDiscoveryService : IManualAudioComponentDiscoveryService, IAudioComponentDiscoveryService
   {
      private IServiceProvider _serviceProvider;
      private IBluOSEndpointResolver _resolver;
      private IBluOSDeviceProbe _probe;
      private ILogger<BluOSDiscoveryService> _logger;
      public BluOSDiscoveryService(IServiceProvider serviceProvider, IBluOSEndpointResolver resolver, IBluOSDeviceProbe probe, ILogger<BluOSDiscoveryService>? logger = null)
      {
         _serviceProvider = serviceProvider;
         _resolver = resolver;
         _probe = probe;
         // The logger may be null; every use goes through ?. calls.
         _logger = logger!;
      }
      public async Task<AudioComponentRegistration> FindByAddressAsync(string address, CancellationToken cancellationToken)
      {
         var endpoint = BluOSAddress.Parse(address);
         using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         // Each probe has its own 8-second limit, linked to the caller's token.
         timeout.CancelAfter(TimeSpan.FromSeconds(8));
         var identity = await _probe.ReadAsync(endpoint, timeout.Token);
         // Even after a probe succeeds, a cancellation by the caller during the probe still ends
         // with an exception instead of a result.
         cancellationToken.ThrowIfCancellationRequested();
         return CreateRegistration(endpoint, identity);
      }

      public async Task StartNewDiscoveryAsync(Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound, Action<IAudioComponentDiscoveryService> onCompleted, CancellationToken ct)
      {
         using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
         // The whole scan, including resolving and every probe, is capped at 12 seconds.
         timeout.CancelAfter(TimeSpan.FromSeconds(12));
         try
         {
            var endpoints = await _resolver.ResolveAsync(timeout.Token);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failed = 0;
            foreach (var endpoint in endpoints.Distinct())
            {
               ct.ThrowIfCancellationRequested();
               try
               {
                  var registration = await FindByAddressAsync(endpoint.ToString(), timeout.Token);
                  // A duplicate id is skipped and is not counted as a failure.
                  if (!seen.Add(registration.Id))
                     continue;

                  _logger?.LogInformation("Audio component discovered - Ecosystem: 'BluOS', Brand: '{Brand}', Model: '{Model}'", registration.BrandName, registration.ModelName);
                  onComponentFound(this, registration);
               }
               catch (OperationCanceledException) when (timeout.IsCancellationRequested)
               {
                  throw;
               }
               catch (Exception exception)
               {
                  failed++;
                  _logger?.LogWarning(exception, "A BluOS discovery endpoint could not be identified.");
               }
            }

            // Throws only when every endpoint failed. Zero resolved endpoints ends quietly with
            // nothing found.
            if (failed > 0 && seen.Count == 0)
               throw new IOException("BluOS devices were found, but could not be reached. Check local network access and try again.");
         }
         finally
         {
            // Runs on success, failure and cancellation alike.
            onCompleted(this);
         }
      }

      private AudioComponentRegistration CreateRegistration(Uri endpoint, BluOSDeviceIdentity identity)
      {
         return new BluOSAudioComponentRegistration(
             id: AudioComponentIdGenerator.Generate(identity.Brand, identity.Model, identity.MacAddress),
             provider: _serviceProvider.GetRequiredService<BluOSSupport>(),
             brandName: identity.Brand,
             modelName: identity.Model,
             hostname: BluOSAddress.ToSavedAddress(endpoint),
             macAddress: identity.MacAddress,
             displayName: identity.Name,
             icon: null);
      }
   }
}
