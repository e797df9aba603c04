/*
 * Reference-counts audio components by registration id, with a separate hold count for each
 * acquirer name, all under one lock on the entry dictionary. The first acquisition creates the
 * component through the factory and starts ConnectAsync without awaiting it. The stored task keeps
 * a second acquisition from starting another attempt while the first runs. Each Release takes away
 * one hold, and once no holder remains it removes the entry, cancels the connection token and
 * disposes the component. UpdateNetworkAddressAsync changes a networked component's host name and
 * can restart its connection with a fresh token source.
 */
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Keeps one live component per registration while anyone holds it. The first acquisition creates
/// the component and starts connecting it in the background; the last release disposes it.
/// </summary>
internal sealed class AudioComponentManager(
    IAudioComponentFactory factory,
    ILogger<AudioComponentManager> logger) : IAudioComponentManager
{
    private sealed class Entry(IAudioComponent component)
    {
        public IAudioComponent Component { get; } = component;
        /// <summary>
        /// Holds per acquirer name: two acquisitions by the same name store 2, and the first
        /// release leaves 1, so each acquisition needs its own release.
        /// </summary>
        public Dictionary<string, int> Holders { get; } = [];
        public CancellationTokenSource Connection { get; set; } = new();
        /// <summary>
        /// Starts as a completed task, so the first acquisition sees no attempt in progress and may
        /// connect.
        /// </summary>
        public Task<bool> Connecting { get; set; } = Task.FromResult(true);
    }

    private readonly Dictionary<string, Entry> _entries = [];

    public IAudioComponent[]? ActiveComponents
    {
        get { lock (_entries) return [.. _entries.Values.Select(entry => entry.Component)]; }
    }

    public AudioComponentManagerState[] State
    {
        get
        {
            lock (_entries)
                return [.. _entries.Values.Select(entry => new AudioComponentManagerState(
                    entry.Component.Id, entry.Component.Brand, entry.Component.Model, entry.Component.Status,
                    entry.Holders.Values.Sum(),
                    [.. entry.Holders.Select(holder => new AudioComponentAcquirerState(holder.Key, holder.Value))]))];
        }
    }

    public Task<IAudioComponent?> AcquireAsync(AudioComponentRegistration registration, string acquiredBy)
    {
        Entry? entry;
        bool connect;
        lock (_entries)
        {
            if (!_entries.TryGetValue(registration.Id, out entry))
            {
                var component = factory.CreateFrom(registration);
                // A registration its provider does not recognise yields no component and no hold.
                if (component is null)
                    return Task.FromResult<IAudioComponent?>(null);
                _entries[registration.Id] = entry = new Entry(component);
            }
            entry.Holders[acquiredBy] = entry.Holders.GetValueOrDefault(acquiredBy) + 1;
            // Connects only when the component is not connected and no attempt is running; an
            // acquisition during a pending attempt only adds a hold.
            connect = entry.Component.Status == AudioComponentStatus.NotConnected && entry.Connecting.IsCompleted;
            if (connect)
                entry.Connecting = ConnectAsync(entry);
        }
        return Task.FromResult<IAudioComponent?>(entry.Component);
    }

    public void Release(string registrationId, string acquiredBy = null)
    {
        Entry? entry;
        lock (_entries)
        {
            if (!_entries.TryGetValue(registrationId, out entry))
                return;
            // Without a name, one hold is taken from whichever holder the dictionary enumerates
            // first; an entry with no holders at all returns here.
            var holder = acquiredBy ?? entry.Holders.Keys.FirstOrDefault();
            if (holder is null || !entry.Holders.TryGetValue(holder, out var count))
                return;
            if (count > 1)
                entry.Holders[holder] = count - 1;
            else
                entry.Holders.Remove(holder);
            if (entry.Holders.Count > 0)
                return;
            _entries.Remove(registrationId);
        }
        // Cancelling and disposing happen after the lock is left, once the entry is no longer
        // reachable through the dictionary.
        entry.Connection.Cancel();
        entry.Component.Dispose();
    }

    public async Task<bool> UpdateNetworkAddressAsync(string registrationId, string hostName, bool restartConnection)
    {
        Entry? entry;
        lock (_entries)
            _entries.TryGetValue(registrationId, out entry);
        if (entry?.Component is not INetworkedAudioComponent networked)
            return false;
        networked.Hostname = hostName;
        if (!restartConnection)
            return true;
        // The attempt on the old address is cancelled and awaited before connecting to the new one.
        Task<bool> previous;
        lock (_entries)
        {
            previous = entry.Connecting;
            entry.Connection.Cancel();
            // A new token source is needed because the cancelled one would end the next attempt at
            // once.
            entry.Connection = new CancellationTokenSource();
        }
        await previous;
        lock (_entries)
            entry.Connecting = ConnectAsync(entry);
        // Gives the new attempt's result: true when StartConnecting completed, false when it threw
        // or was cancelled.
        return await entry.Connecting;
    }

    private async Task<bool> ConnectAsync(Entry entry)
    {
        try
        {
            await entry.Component.StartConnecting(entry.Connection.Token);
            return true;
        }
        catch (Exception error)
        {
            // The component reports its own status; a failed attempt only leaves a log entry here.
            if (error is not OperationCanceledException)
                logger.LogWarning(error, "Connecting to {ComponentId} failed", entry.Component.Id);
            return false;
        }
    }
}
