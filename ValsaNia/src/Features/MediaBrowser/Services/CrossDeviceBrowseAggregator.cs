using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Fans out Browse root/children requests across every Connected Device that exposes IBrowseCapability.
/// For the root view, concatenates each device's root categories. For drill-down deeper, route by AudioComponentId
/// to the right device. Per-device failures (timeouts, exceptions) are silently dropped so the rest of the tree still
/// renders. Mirrors CrossDeviceSearchAggregator's shape so the dialog's wiring is symmetrical.
/// </summary>
internal class CrossDeviceBrowseAggregator
{
    /// <summary>Default per-device deadline. A bit longer than search -- browse trees can be slower to walk on Volumio's local library.</summary>
    private static readonly TimeSpan PerDeviceTimeout = TimeSpan.FromSeconds(8);

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    /// <summary>Create with the manager and capability resolver.</summary>
    /// <param name="audioComponentManager">Service for enumerating Devices.</param>
    /// <param name="capabilitiesProvider">Service for resolving a Device's capabilities.</param>
    public CrossDeviceBrowseAggregator(IAudioComponentManager audioComponentManager,
                                       IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;
    }

    /// <summary>
    /// Concatenate root categories across every Connected Device that supports Browse, in
    /// manager-discovery order. Per-device failures contribute nothing.
    /// </summary>
    public async Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesAsync(CancellationToken cancellationToken, ISet<string>? excludedDeviceIds = null)
    {
        // Taken once per call; a device that connects during the fetch is not included in this
        // root list.
        IAudioComponent[] connectedDevices = _audioComponentManager.ActiveComponents;

        // Fetch all per-device root sets in parallel so the Browse dialog isn't gated on the slowest device.
        List<Task<IReadOnlyList<BrowseCategory>>> perDeviceTasks = new();
        foreach (IAudioComponent device in connectedDevices)
        {
            // See CrossDeviceSearchAggregator.SearchAsync for the rationale: don't fire HTTP at devices that
            // aren't currently in the Connected state, and skip caller-excluded ids (Online Services picker).
            if (device.Status != AudioComponentStatus.Connected) continue;
            if (excludedDeviceIds is not null && excludedDeviceIds.Contains(device.Id)) continue;

            IBrowseCapability? capability = _capabilitiesProvider.GetCapabilitiesFor(device).FindCapability<IBrowseCapability>();
            if (capability is null)
            {
                continue;
            }

            // All root fetches start before the await, so the total wait is bounded by the slowest
            // device, at most about 8s.
            perDeviceTasks.Add(GetRootCategoriesWithTimeout(capability, cancellationToken));
        }

        // With no eligible device, this returns an empty list without awaiting anything.
        if (perDeviceTasks.Count == 0)
        {
            return Array.Empty<BrowseCategory>();
        }

        // Never faults, since each wrapper converts timeouts, errors and caller cancellation into
        // an empty list.
        IReadOnlyList<BrowseCategory>[] settled = await Task.WhenAll(perDeviceTasks).ConfigureAwait(false);

        // The flattened list keeps device order first and then each device's own category order.
        return settled.SelectMany(r => r).ToList();
    }

    /// <summary>
    /// Browse into a previously-shown container, routed to the device that owns it via the item's AudioComponentId.
    /// Returns an empty BrowseResult if the device is no longer Connected or has stopped supporting Browse since the item
    /// was rendered -- defensive against state drift between calls.
    /// </summary>
    public async Task<BrowseResult> BrowseAsync(string audioComponentId, string containerId, int page, int pageSize, CancellationToken cancellationToken)
    {
        // This lookup does not check Connected status, so a device still in the active list but
        // disconnected is queried and usually hits the 8s deadline.
        IBrowseCapability? capability = GetBrowseCapabilityFor(audioComponentId);
        if (capability is null)
        {
            return new BrowseResult();
        }

        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(PerDeviceTimeout);
            // Awaiting inside the try keeps the linked source alive until the call finishes and
            // lets timeouts be caught below.
            return await capability.BrowseAsync(containerId, page, pageSize, timeoutCts.Token).ConfigureAwait(false);
        }
        catch
        {
            // Timeout, transport failure, device-level error -- contribute nothing, dialog stays usable.
            return new BrowseResult();
        }
    }

    /// <summary>
    /// Play a leaf item via its owning Device, with the requested playback action. Routed by AudioComponentId so the
    /// dialog doesn't have to know which Device a Source belongs to. No-op if the Device disappeared mid-flight.
    /// </summary>
    public async Task PlayItemAsync(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        IBrowseCapability? capability = GetBrowseCapabilityFor(item.AudioComponentId);
        if (capability is null)
        {
            return;
        }

        // Unlike browse, playback has no deadline and no catch, so device errors and cancellation
        // propagate to the caller.
        await capability.PlayItemAsync(item, action, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Resolve a Device id back to its IBrowseCapability, or null if the device is missing or doesn't support Browse.</summary>
    /// <param name="audioComponentId">Device identifier.</param>
    public IBrowseCapability? GetBrowseCapabilityFor(string audioComponentId)
    {
        // The id match is ordinal and case-sensitive.
        IAudioComponent? device = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == audioComponentId);
        return device is null ? null : _capabilitiesProvider.GetCapabilitiesFor(device).FindCapability<IBrowseCapability>();
    }

    /// <summary>Wraps a single device's root fetch with a deadline. Exceptions become an empty category list so the aggregate stays clean.</summary>
    private static async Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesWithTimeout(IBrowseCapability capability,
                                                                                           CancellationToken cancellationToken)
    {
        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(PerDeviceTimeout);
            // Awaiting inside the try keeps the linked source alive until the call finishes and
            // lets timeouts be caught below.
            return await capability.GetRootCategoriesAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch
        {
            // Timeout, transport failure, device-level error -- skip the device, contribute nothing.
            return Array.Empty<BrowseCategory>();
        }
    }
}
