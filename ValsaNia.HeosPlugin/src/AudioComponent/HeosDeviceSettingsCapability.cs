/*
 * Reads and writes device settings for a HEOS component over two channels. The first is an HTTP
 * settings client aimed at the device description on port 60006. The second, when the owner allows
 * receiver control, is a receiver control client whose settings form a group with id "receiver". A
 * per-instance semaphore serialises GetSettings and ApplySettings, so reads and writes to one
 * device never interleave. Receiver changes are fully validated and compared with current values
 * before any write, and only the values that differ are sent.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Diagnostics;
using ValsaNia.HeosClient.Avr;
using ValsaNia.HeosClient.Models;
using Microsoft.Extensions.Logging;
using ContractsDeviceSettingsCapability = ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings.IDeviceSettingsCapability;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal sealed class HeosDeviceSettingsCapability : ContractsDeviceSettingsCapability
{
    private readonly HeosAudioComponent _owner;
    /// <summary>
    /// Shared by all instances. Redirects are not followed, and each request is limited to 5
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Initial and maximum count of 1, so only one settings operation runs at a time per component.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public HeosDeviceSettingsCapability(HeosAudioComponent owner) { _owner = owner; _gate = new SemaphoreSlim(1, 1); }
    public string AudioComponentId => _owner.Id;
    public Contracts.Features.AudioComponents.AudioComponentType ComponentType => Contracts.Features.AudioComponents.AudioComponentType.Amplifier;
    /// <summary>
    /// Any status other than Connected disables reading and writing.
    /// </summary>
    public bool CapabilityEnabled => _owner.Status == Contracts.Features.AudioComponents.AudioComponentStatus.Connected;

    private HeosDeviceSettingsClient Client()
    {
        if (!CapabilityEnabled) throw new InvalidOperationException("The device is offline.");
        // A new client is built on each call from the owner's current Hostname and Model.
        return new HeosDeviceSettingsClient(Http, new UriBuilder("http", _owner.Hostname, 60006, "/upnp/desc/aios_device/aios_device.xml").Uri, _owner.Model);
    }

    public async Task<IReadOnlyList<DeviceSettingsGroup>> GetSettings(CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var groups = new List<DeviceSettingsGroup>();
            try
            {
                // An HTTP failure is swallowed only when receiver control will be tried; otherwise
                // it propagates. The offline InvalidOperationException is never caught here.
                groups.AddRange(await Client().Read(token).ConfigureAwait(false));
            }
            catch (HttpRequestException) when (_owner.ShouldAttemptAvrControl)
            {
                // The receiver control channel below may still provide settings.
            }

            if (_owner.ShouldAttemptAvrControl && await _owner.EnsureAvrControlAvailableAsync().ConfigureAwait(false))
            {
                var fields = new List<DeviceSetting>();
                foreach (var setting in DenonAvrControlClient.DeviceSettings)
                {
                    // One query per known receiver setting; a null value means the setting is
                    // unavailable and it is skipped.
                    var value = await _owner.AvrControlClient.QueryDeviceSettingAsync(setting.Id, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    if (value is not null)
                    {
                        fields.Add(new DeviceSetting(setting.Id, setting.Name, DeviceSettingKind.Choice, value, setting.Options.Select(o => new DeviceSettingOption(o.Key, o.Value)).ToArray(), "", null, true));
                    }
                }
                // The receiver group is added only if at least one value was read, so if both
                // channels give nothing, an empty list is returned.
                if (fields.Count > 0)
                {
                    groups.Add(new DeviceSettingsGroup("receiver", "Receiver display and standby", fields, ""));
                }
            }
            return groups;
        }
        finally
        {
            // Released on every path, including exceptions and cancellation, so later calls cannot
            // deadlock.
            _gate.Release();
        }
    }

    public async Task<DeviceSettingsApplyResult> ApplySettings(string groupId, IReadOnlyDictionary<string, string> values, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked here because the receiver path below never calls Client(), which holds the
            // only other offline check.
            if (!CapabilityEnabled) throw new InvalidOperationException("The device is offline.");
            // Any group id other than "receiver" is handed entirely to the HTTP client.
            if (groupId != "receiver") return await Client().Apply(groupId, values, token).ConfigureAwait(false);
            if (!_owner.ShouldAttemptAvrControl || !await _owner.EnsureAvrControlAvailableAsync().ConfigureAwait(false)) throw new InvalidOperationException("Receiver settings are unavailable.");

            var changes = new List<(string Id, string Value)>();
            // Validation pass with no writes: an unknown id or a value outside the setting's
            // Options throws. Example: {a: valid, b: bad} throws before a is sent.
            foreach (var (id, value) in values)
            {
                var setting = DenonAvrControlClient.DeviceSettings.SingleOrDefault(s => s.Id == id);
                if (setting is null || !setting.Options.ContainsKey(value)) throw new ArgumentException("Unsupported receiver setting.");
                var current = await _owner.AvrControlClient.QueryDeviceSettingAsync(id, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                if (current is null) throw new InvalidOperationException("A receiver setting is no longer available. Reload and try again.");
                // Values equal to the current reading are skipped, so resubmitting an unchanged
                // form sends no commands.
                if (current != value) changes.Add((id, value));
            }

            foreach (var (id, value) in changes)
            {
                // Transport cancellation before or while the command is written has unknown hardware state. Do not
                // synchronously reread (which can outlive a shutdown) or retry a partially completed fail-fast batch.
                if (!await _owner.AvrControlClient.SetDeviceSettingAsync(id, value, token).ConfigureAwait(false))
                {
                    // A failure during cancellation surfaces as OperationCanceledException. Writes
                    // that already succeeded in this batch stay applied.
                    token.ThrowIfCancellationRequested();
                    throw new InvalidOperationException("The receiver did not confirm the setting.");
                }
            }
            return new DeviceSettingsApplyResult("Settings saved.", false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
