/*
 * Adds a peer device to, or removes it from, a selected device's multiroom group. The abstract
 * base checks that the two device ids differ and that both connected devices expose a device-link
 * capability with the same technology name. It then powers both devices through
 * PresetActionDevices.EnsurePoweredOn and calls ExecuteGroupCommand, which the grouping subclass
 * maps to LinkToAsync and the ungrouping subclass maps to UnlinkFromAsync on the main device's
 * link. A failed OperationResult becomes an InvalidOperationException that carries its reason.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal abstract partial class DeviceGroupPresetAction(IAudioComponentCapabilitiesResolver resolver)
    : IMultiComponentPresetAction
{
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract string Description { get; }
    public string Category => "Music Player";
    public bool AllowMultipleInstances => true;

    public string GetAudioComponentId(PresetActionSettings settings)
        => PresetActionDevices.GetDeviceId(settings, "AudioComponentId");

    /// <summary>
    /// Reports the devices the action touches. The main id is always reported, and the peer is
    /// reported only when a non-blank peer id is set, so a half-configured action lists one device.
    /// </summary>
    public IEnumerable<string> GetAudioComponentIds(PresetActionSettings settings)
    {
        yield return GetAudioComponentId(settings);
        if (settings.Parameters.TryGetValue(PeerComponentIdParameterName, out var peerId) &&
            !string.IsNullOrWhiteSpace(peerId))
        {
            yield return peerId;
        }
    }

    public async Task Execute(PresetExecutionContext context, PresetActionSettings settings)
    {
        var componentId = GetAudioComponentId(settings);
        var peerId = PresetActionDevices.GetDeviceId(settings, PeerComponentIdParameterName);
        // Grouping a device with itself is refused before any device lookup happens; == on strings
        // compares ordinally and is case-sensitive.
        if (componentId == peerId)
        {
            throw new InvalidOperationException("Choose two different devices for grouping.");
        }

        var component = PresetActionDevices.GetConnectedDevice(context, componentId);
        var peer = PresetActionDevices.GetConnectedDevice(context, peerId);
        var link = resolver.GetCapabilitiesFor(component).FindCapability<IDeviceLinkCapability>();
        var peerLink = resolver.GetCapabilitiesFor(peer).FindCapability<IDeviceLinkCapability>();
        // Both capabilities are checked for null inside AreCompatible, so the null-forgiving link!
        // below relies on this check having passed.
        if (!AreCompatible(link, peerLink))
        {
            throw new InvalidOperationException("These devices do not support the same grouping technology.");
        }

        // Both devices are powered up one after the other, and only after compatibility has
        // passed, so an incompatible pair is not woken.
        await PresetActionDevices.EnsurePoweredOn(component, resolver);
        await PresetActionDevices.EnsurePoweredOn(peer, resolver);
        // The command goes through the main device's link with the peer's id, which is why the
        // descriptions ask for the group leader as the main device.
        var result = await ExecuteGroupCommand(link!, peerId);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.FailureReason ?? "Could not change the device group.");
        }
    }

    protected abstract Task<OperationResult> ExecuteGroupCommand(IDeviceLinkCapability link, string peerId);

    /// <summary>
    /// Requires both capabilities to be present, a non-blank technology name on the main link, and
    /// an exact ordinal match. For example, "X" and "x" are incompatible, and two blank names fail
    /// the whitespace check.
    /// </summary>
    internal static bool AreCompatible(IDeviceLinkCapability? link, IDeviceLinkCapability? peerLink)
        => link is not null && peerLink is not null &&
           !string.IsNullOrWhiteSpace(link.LinkTechnologyName) &&
           string.Equals(link.LinkTechnologyName, peerLink.LinkTechnologyName, StringComparison.Ordinal);
}

internal sealed class GroupDevicesPresetAction(IAudioComponentCapabilitiesResolver resolver)
    : DeviceGroupPresetAction(resolver)
{
    public override string Id => "GroupDevicesPresetAction";
    public override string DisplayName => "Group Devices";
    public override string Description => "Add another device to this device's multiroom group. Use the intended group leader.";
    protected override Task<OperationResult> ExecuteGroupCommand(IDeviceLinkCapability link, string peerId)
        => link.LinkToAsync(peerId);
}

internal sealed class UngroupDevicesPresetAction(IAudioComponentCapabilitiesResolver resolver)
    : DeviceGroupPresetAction(resolver)
{
    public override string Id => "UngroupDevicesPresetAction";
    public override string DisplayName => "Ungroup Devices";
    public override string Description => "Remove another device from this device's multiroom group. Select the group leader.";
    protected override Task<OperationResult> ExecuteGroupCommand(IDeviceLinkCapability link, string peerId)
        => link.UnlinkFromAsync(peerId);
}
