/*
 * Preset steps that group or ungroup two multiroom devices. The shared base reads the leader id
 * and the PeerComponentId parameter, rejects identical ids, fetches both connected devices and
 * their device-link capabilities, and requires the same link technology. It then powers both
 * devices on and hands the leader's capability and the peer id to the subclass's
 * ExecuteGroupCommand. The two subclasses differ only in names, text and whether that command
 * links or unlinks.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal sealed class GroupDevicesPresetAction(IAudioComponentCapabilitiesResolver resolver)
    : DeviceGroupPresetAction(resolver)
{
    public override string Id => "GroupDevicesPresetAction";
    public override string DisplayName => "Group Devices";
    public override string Description => "Add another device to this device's multiroom group. Use the intended group leader.";
    /// <summary>
    /// LinkToAsync runs on the capability of the device named by AudioComponentId, with the peer
    /// passed only by id; the peer's own capability served just for the compatibility check.
    /// </summary>
    protected override Task<OperationResult> ExecuteGroupCommand(IDeviceLinkCapability link, string peerId) =>
        link.LinkToAsync(peerId);
}

internal sealed class UngroupDevicesPresetAction(IAudioComponentCapabilitiesResolver resolver)
    : DeviceGroupPresetAction(resolver)
{
    public override string Id => "UngroupDevicesPresetAction";
    public override string DisplayName => "Ungroup Devices";
    public override string Description => "Remove another device from this device's multiroom group. Select the group leader.";
    /// <summary>
    /// The checks match the grouping step; UnlinkFromAsync is then called on the leader's
    /// capability with the peer's id.
    /// </summary>
    protected override Task<OperationResult> ExecuteGroupCommand(IDeviceLinkCapability link, string peerId) =>
        link.UnlinkFromAsync(peerId);
}

internal abstract partial class DeviceGroupPresetAction(IAudioComponentCapabilitiesResolver resolver)
    : IMultiComponentPresetAction
{
    /// <summary>
    /// Settings key holding the second device's id; the first comes from the AudioComponentId
    /// parameter.
    /// </summary>
    public const string PeerComponentIdParameterName = "PeerComponentId";
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract string Description { get; }
    public string Category => "Music Player";
    public bool AllowMultipleInstances => true;
    public string GetAudioComponentId(PresetActionSettings settings) =>
        PresetActionDevices.GetDeviceId(settings, "AudioComponentId");

    /// <summary>
    /// Lists the devices the step touches, leader first; unlike Execute it drops a missing or blank
    /// peer id instead of going through GetDeviceId. As an iterator it reads settings only when
    /// enumerated.
    /// </summary>
    public IEnumerable<string> GetAudioComponentIds(PresetActionSettings settings)
    {
        yield return GetAudioComponentId(settings);
        if (settings.Parameters.TryGetValue(PeerComponentIdParameterName, out var peerId)
            && !string.IsNullOrWhiteSpace(peerId))
            yield return peerId;
    }

    public async Task Execute(PresetExecutionContext context, PresetActionSettings settings)
    {
        var componentId = GetAudioComponentId(settings);
        var peerId = PresetActionDevices.GetDeviceId(settings, PeerComponentIdParameterName);
        // Ordinal string comparison, so ids that differ only in case pass this check.
        if (componentId == peerId)
            throw new InvalidOperationException("Choose two different devices for grouping.");

        var component = PresetActionDevices.GetConnectedDevice(context, componentId);
        var peer = PresetActionDevices.GetConnectedDevice(context, peerId);
        // Each device's capability is looked up separately and either may be null, which
        // AreCompatible rejects.
        var link = resolver.GetCapabilitiesFor(component).FindCapability<IDeviceLinkCapability>();
        var peerLink = resolver.GetCapabilitiesFor(peer).FindCapability<IDeviceLinkCapability>();
        if (!AreCompatible(link, peerLink))
            throw new InvalidOperationException("These devices do not support the same grouping technology.");

        // Power-on calls are made only after every check has passed, so a rejected step never
        // reaches them.
        await PresetActionDevices.EnsurePoweredOn(component, resolver);
        await PresetActionDevices.EnsurePoweredOn(peer, resolver);
        // AreCompatible returned true, so link is non-null here and the null-forgiving operator
        // holds.
        var result = await ExecuteGroupCommand(link!, peerId);
        // A failed result becomes an exception, using FailureReason when the capability supplied
        // one.
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.FailureReason ?? "Could not change the device group.");
    }

    /// <summary>
    /// True only when both capabilities exist, the leader's technology name is not blank and the
    /// names match ordinally: "Alpha" with "Alpha" passes, "Alpha" with "alpha" fails, and two
    /// blank names fail.
    /// </summary>
    internal static bool AreCompatible(IDeviceLinkCapability? link, IDeviceLinkCapability? peerLink) =>
        link is not null && peerLink is not null
        && !string.IsNullOrWhiteSpace(link.LinkTechnologyName)
        && string.Equals(link.LinkTechnologyName, peerLink.LinkTechnologyName, StringComparison.Ordinal);

    /// <summary>
    /// Subclass hook that receives the leader's checked capability and the peer id; Execute
    /// inspects the OperationResult it returns.
    /// </summary>
    protected abstract Task<OperationResult> ExecuteGroupCommand(IDeviceLinkCapability link, string peerId);
}
