/*
 * Serves device settings reads and writes for one component through a one-permit semaphore. Each
 * call builds a fresh MusicCastDeviceSettingsClient over the component's current client and throws
 * InvalidOperationException unless the component is Connected and has a client.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastClient.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// Thin per-device adapter exposing IDeviceSettingsCapability. Marshals onto the
/// receiver's existing connection; never reconnects or opens a second client.
/// A per-device semaphore serializes UI reads/writes.
/// </summary>
internal sealed class MusicCastDeviceSettingsCapability : IDeviceSettingsCapability
{
    private MusicCastAudioComponent _owner;
    private readonly SemaphoreSlim _gate;

    public MusicCastDeviceSettingsCapability(MusicCastAudioComponent owner)
    {
        _owner = owner;
        _gate = new SemaphoreSlim(1, 1);
    }

    public string AudioComponentId => _owner.Id;
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;
    /// <summary>
    /// Only Connected counts; a component that is still Connecting is treated as offline.
    /// </summary>
    public bool CapabilityEnabled => _owner.Status == AudioComponentStatus.Connected;

    public async Task<IReadOnlyList<DeviceSettingsGroup>> GetSettings(CancellationToken token = default)
    {
        // If cancellation happens while waiting, the exception is thrown before the try block, so
        // no permit is released that was never taken.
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

    public async Task<DeviceSettingsApplyResult> ApplySettings(
        string groupId,
        IReadOnlyDictionary<string, string> values,
        CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Client() runs after the permit is taken, so its offline exception still releases the
            // gate in the finally block.
            return await Client().Apply(groupId, values, token).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private MusicCastDeviceSettingsClient Client()
    {
        var mcClient = _owner.MusicCastClient; 
        if (mcClient is null || !CapabilityEnabled)
            throw new InvalidOperationException("The device is offline.");
        // A new wrapper is created for each call, so nothing but the gate carries over from one
        // call to the next.
        return new MusicCastDeviceSettingsClient(mcClient);
    }
}
