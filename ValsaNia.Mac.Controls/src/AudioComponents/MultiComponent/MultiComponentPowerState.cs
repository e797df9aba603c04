/*
 * Tracks the power state of a set of audio components, keyed by object identity, so callers can
 * decide whether each one may be operated. AttachAsync replaces the whole set and reads every
 * component's power capability in parallel. After that, RefreshAsync and Update change one entry
 * at a time. A per-entry read counter lets a push notification or a newer refresh win over a
 * slower read that finishes later.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent;

internal sealed class MultiComponentPowerState(IAudioComponentCapabilitiesResolver capabilitiesResolver)
{
    private readonly Dictionary<IAudioComponent, PowerEntry> _entries = new(ReferenceEqualityComparer.Instance);

    public async Task AttachAsync(IEnumerable<IAudioComponent> components)
    {
        _entries.Clear();

        foreach (var component in components)
            _entries[component] = new PowerEntry();

        await Task.WhenAll(_entries.Keys.ToArray().Select(RefreshAsync));
    }

    public void Detach() => _entries.Clear();

    /// <summary>
    /// A connected, tracked component is operable if it has no enabled power capability, or if its
    /// power is known to be On.
    /// </summary>
    public bool CanOperate(IAudioComponent component) =>
        component.Status is AudioComponentStatus.Connected
        && _entries.TryGetValue(component, out var entry)
        && (entry.Capability?.CapabilityEnabled != true
            || entry.State == PowerState.On);

    public PowerState GetState(IAudioComponent component)
    {
        return _entries.TryGetValue(component, out var entry)
            ? entry.State
            : PowerState.Unknown;
    }

    public async Task RefreshAsync(IAudioComponent component)
    {
        if (!_entries.TryGetValue(component, out var entry))
            return;

        // Bumping the counter before the await marks this read as the newest. If the counter moves
        // on meanwhile, the result is dropped: a read holding 3 loses once Update makes it 4.
        var readVersion = ++entry.ReadVersion;
        entry.State = PowerState.Unknown;
        entry.Capability = capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>();

        if (component.Status != AudioComponentStatus.Connected || entry.Capability is null)
            return;

        var state = PowerState.Unknown;

        try
        {
            // A failed read leaves the state Unknown instead of throwing.
            state = await entry.Capability.GetPowerState();
        }
        catch (Exception)
        {
        }

        // The identity check drops results for entries replaced by Detach or AttachAsync during
        // the await.
        if (_entries.TryGetValue(component, out var currentEntry)
            && ReferenceEquals(entry, currentEntry)
            && readVersion == entry.ReadVersion
            && component.Status == AudioComponentStatus.Connected)
        {
            entry.State = state;
        }
    }

    public bool Update(PowerStateChangedNotification notification)
    {
        if (!_entries.TryGetValue(notification.AudioComponent, out var entry)
            || notification.AudioComponent.Status != AudioComponentStatus.Connected
            || entry.Capability?.CapabilityEnabled != true)
            return false;

        entry.ReadVersion++;
        entry.State = notification.PowerState;
        return true;
    }

    private sealed class PowerEntry
    {
        public IPowerControlCapability? Capability { get; set; }
        public PowerState State { get; set; }
        public int ReadVersion { get; set; }
    }
}
