/*
 * Reads and writes a BluOS device's settings over HTTP, building a new BluOSDeviceSettingsClient
 * for each call against the player's current endpoint. A per-instance semaphore lets only one read
 * or apply run at a time, and calls fail unless the component reports Connected and has a player.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent
{
    internal sealed class BluOSDeviceSettingsCapability : IDeviceSettingsCapability
    {
        private readonly BluOSAudioComponent _bluOSAudioComponent;
        /// <summary>
        /// Shared by all instances; it does not follow redirects and gives up on a request after
        /// five seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        private readonly SemaphoreSlim _gate;

        public string AudioComponentId => _bluOSAudioComponent.Id;
        public AudioComponentType ComponentType => default;

        public bool CapabilityEnabled => _bluOSAudioComponent.Status == AudioComponentStatus.Connected;

        public BluOSDeviceSettingsCapability(BluOSAudioComponent owner)
        {
            _bluOSAudioComponent = owner;
            _gate = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Throws InvalidOperationException when the device is unavailable; both callers invoke it
        /// inside their try, so the gate is still released.
        /// </summary>
        private BluOSDeviceSettingsClient Client()
        {
            if (!CapabilityEnabled || !_bluOSAudioComponent.TryGetBluPlayer(out var player))
            {
                throw new InvalidOperationException("The device is offline.");
            }

            return new BluOSDeviceSettingsClient(Http, player.Endpoint);
        }

        public async Task<IReadOnlyList<DeviceSettingsGroup>> GetSettings(CancellationToken token = default)
        {
            // If the token cancels this wait, the gate was never taken and the finally below is
            // not reached, so nothing is released.
            await _gate.WaitAsync(token).ConfigureAwait(false);

            try
            {
                return await Client().Read(token).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<DeviceSettingsApplyResult> ApplySettings(string groupId, IReadOnlyDictionary<string, string> values, CancellationToken token = default)
        {
            await _gate.WaitAsync(token).ConfigureAwait(false);

            try
            {
                return await Client().Apply(groupId, values, token).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

    }
}
