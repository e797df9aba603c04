/*
 * Lists, for one saved device, the values its preset parameters can take. For maps a parameter key
 * to one of four readers, and SoundControls reads the device's sound controls. Every reader passes
 * a delegate to Read, which looks up the registration, acquires the component under a single-use
 * consumer name, requires it to be connected, waits at most 15 seconds for the delegate and
 * releases the component afterwards. Each delegate uses the first enabled capability of its type
 * and throws when there is none.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.Desktop.Settings;

// Reads a registered component's own supported choices for the preset parameters that are
// components of the device - the inputs it supports, its device presets, its playback
// devices, its playlists - which vary per component and so cannot be fixed choices in a
// preset implementation. Uses only the read capabilities' contracts, so it works for any
// component that provides them. It never mutates any component; it only borrows it
// for the duration of a read.
internal sealed class PresetDeviceChoices(IAudioComponentRegistry registry, IAudioComponentManager manager, IAudioComponentCapabilitiesResolver capabilities)
{
    public Task<IReadOnlyList<PresetChoice>> Inputs(string id) => Read<IReadOnlyList<PresetChoice>>(id, async component => (await (capabilities.GetCapabilitiesFor(component).OfType<IInputSelectionCapability>().FirstOrDefault(item => item.CapabilityEnabled)
        ?? throw new InvalidOperationException("This device does not offer input selection.")).GetInputSources()).Select(item => new PresetChoice(item.Id, item.Name)).ToArray());

    /// <summary>
    /// Preset numbers are formatted with the invariant culture, so the choice Id text does not
    /// depend on the current culture.
    /// </summary>
    public Task<IReadOnlyList<PresetChoice>> Presets(string id) => Read<IReadOnlyList<PresetChoice>>(id, async component => (await (capabilities.GetCapabilitiesFor(component).OfType<IPresetCapability>().FirstOrDefault(item => item.CapabilityEnabled)
        ?? throw new InvalidOperationException("This device does not offer device presets.")).GetPresets()).Select(item => new PresetChoice(item.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), item.Name)).ToArray());

    /// <summary>
    /// This method is not async, so an unknown key throws at the call itself rather than returning
    /// a faulted task.
    /// </summary>
    public Task<IReadOnlyList<PresetChoice>> For(string key, string id) => key switch
    {
        "InputSourceId" => Inputs(id),
        "PresetNumber" => Presets(id),
        "PlaybackDeviceId" => PlaybackDevices(id),
        "PlaylistId" => Playlists(id),
        _ => throw new ArgumentException("Unknown preset choice.")
    };

    private Task<IReadOnlyList<PresetChoice>> PlaybackDevices(string id) => Read<IReadOnlyList<PresetChoice>>(id, async component => (await (capabilities.GetCapabilitiesFor(component).OfType<IPlaybackDeviceSelectionCapability>().FirstOrDefault(item => item.CapabilityEnabled)
        ?? throw new InvalidOperationException("This device does not offer playback-device selection.")).GetAvailablePlaybackDevices()).Select(item => new PresetChoice(item.Id, item.Name)).ToArray());

    // A device's selectable sound controls, for the sound-control presets. The read
    // runs in its own timeout.
    public Task<IReadOnlyList<SoundControl>> SoundControls(string id) => Read(id, async component =>
    {
        var sound = capabilities.GetCapabilitiesFor(component).OfType<ISoundControlCapability>().FirstOrDefault(item => item.CapabilityEnabled)
            ?? throw new InvalidOperationException("This device does not offer sound controls.");
        // WaitAsync in Read only stops waiting after 15 seconds. This token is passed into the
        // capability call, so the call itself can stop on the same budget.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        return await sound.GetSoundControls(timeout.Token);
    });

    private Task<IReadOnlyList<PresetChoice>> Playlists(string id) => Read<IReadOnlyList<PresetChoice>>(id, async component =>
    {
        var browse = capabilities.GetCapabilitiesFor(component).OfType<IBrowseCapability>().FirstOrDefault(item => item.CapabilityEnabled)
            ?? throw new InvalidOperationException("This device does not offer playlist browsing.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var items = new List<PresetChoice>();
        // Only root categories whose Tag includes the Playlists flag are browsed. Within them,
        // only items of type Playlist become choices.
        foreach (var category in (await browse.GetRootCategoriesAsync(timeout.Token)).Where(item => item.Tag.HasFlag(BrowseCategoryTag.Playlists)))
            for (var page = 0; page < 10; page++)
            {
                var result = await browse.BrowseAsync(category.Id, page, 50, timeout.Token);
                items.AddRange(result.Items.Where(item => item.Type == BrowseItemType.Playlist).Select(item => new PresetChoice(item.Id, item.Name)));
                // Paging stops on a short page or once TotalCount is reached, and never goes past
                // 10 pages of 50, which is 500 items per category. For example, with TotalCount
                // 120, pages 0 and 1 return 50 items each and page 2 returns 20, so the loop
                // breaks there.
                if (result.Items.Count < 50 || (page + 1) * 50 >= result.TotalCount) break;
            }
        // A playlist found in more than one category is kept once, taking its first occurrence.
        return items.DistinctBy(item => item.Id).ToArray();
    });

    private async Task<T> Read<T>(string id, Func<IAudioComponent, Task<T>> read)
    {
        var registration = registry.FindRegistrationById(id) ?? throw new InvalidOperationException("Connect this saved device before reading its choices.");
        // A fresh GUID per read gives each acquisition its own consumer name, so concurrent reads
        // of the same device release only their own claim.
        var consumer = nameof(PresetDeviceChoices) + Guid.NewGuid().ToString("N");
        var component = await manager.AcquireAsync(registration, consumer);
        // The status check sits inside the try, so a disconnected component is still released by
        // the finally block.
        try
        {
            if (component.Status != AudioComponentStatus.Connected) throw new InvalidOperationException("Connect this device before reading its choices.");
            // If the read does not finish within 15 seconds, WaitAsync throws TimeoutException.
            return await read(component).WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally { manager.Release(id, consumer); }
    }
}
