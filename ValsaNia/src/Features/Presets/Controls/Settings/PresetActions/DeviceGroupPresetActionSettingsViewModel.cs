/*
 * Builds the peer list for a device-group preset action. The constructor looks up the saved
 * "AudioComponentId" among active components and keeps every other connected component whose
 * device-link capability passes DeviceGroupPresetAction.AreCompatible against the primary's
 * capability. It then sorts the list by display name. A saved peer missing from that list is
 * appended with an "(unavailable)" suffix, so the selection survives while that device is offline.
 * Choosing a peer writes its id to "PeerComponentId" and raises the settings-changed notification.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets.StandardPresetActions;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>
/// View model for DeviceGroupPresetAction settings edited in DeviceGroupPresetActionSettingsControl.
/// </summary>
internal sealed class DeviceGroupPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    /// <summary>
    /// The constructor sets this field directly, so restoring a saved peer neither writes a
    /// parameter nor raises a change.
    /// </summary>
    private DeviceGroupPeer? _selectedPeer;

    public DeviceGroupPresetActionSettingsViewModel(
        IPresetAction action,
        PresetActionSettings settings,
        IAudioComponentManager manager,
        IAudioComponentRegistry registry,
        IAudioComponentCapabilitiesResolver resolver)
        : base(action, settings)
    {
        Peers = new List<DeviceGroupPeer>();

        {
            var componentId = PresetActionDevices.GetDeviceId(settings, "AudioComponentId");
            var primary = manager.ActiveComponents.FirstOrDefault(device => device.Id == componentId);
            // If the primary is not active, this stays null and AreCompatible alone decides how
            // each candidate is judged.
            var primaryCapability = primary is null ? null : resolver.GetCapabilitiesFor(primary).FindCapability<IDeviceLinkCapability>();

            foreach (var candidate in manager.ActiveComponents.Where(device => device.Id != componentId && device.Status == AudioComponentStatus.Connected))
            {
                var candidateCapability = resolver.GetCapabilitiesFor(candidate).FindCapability<IDeviceLinkCapability>();
                if (!DeviceGroupPresetAction.AreCompatible(primaryCapability, candidateCapability))
                    continue;

                // Uses the raw id when the registry returns no registration or no display name.
                var candidateDisplayName = registry.FindRegistrationById(candidate.Id)?.DisplayName ?? candidate.Id;
                Peers.Add(new DeviceGroupPeer(candidate.Id, candidateDisplayName));
            }

            Peers.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCulture));
            // This is computed before the unavailable saved peer is appended, so a list holding
            // only that placeholder still reports no compatible peers.
            HasCompatiblePeers = Peers.Count > 0;

            if (settings.Parameters.TryGetValue("PeerComponentId", out var savedId) && !string.IsNullOrWhiteSpace(savedId))
            {
                _selectedPeer = Peers.FirstOrDefault(peer => peer.Id == savedId);
                if (_selectedPeer is null)
                {
                    var savedDisplayName = registry.FindRegistrationById(savedId)?.DisplayName ?? savedId;
                    _selectedPeer = new DeviceGroupPeer(savedId, savedDisplayName + " (unavailable)");
                    Peers.Add(_selectedPeer);
                }
            }
        }
    }

    public List<DeviceGroupPeer> Peers { get; }

    public bool HasCompatiblePeers { get; }

    /// <summary>Gets the peer-selection guidance.</summary>
    public string Guidance => HasCompatiblePeers
        ? "Choose a device using the same multiroom technology. Add this action again to include another device."
        : "Connect compatible devices to choose a group member. Saved selections are kept while offline.";

    public DeviceGroupPeer? SelectedPeer
    {
        get => _selectedPeer;
        set
        {
            // When SetField reports false, the parameters stay untouched and no notification is
            // raised.
            if (!SetField(ref _selectedPeer, value))
                return;

            // Clearing the selection removes the key rather than storing an empty id.
            if (value is null)
                Settings.Parameters.Remove("PeerComponentId");
            else
                Settings.Parameters["PeerComponentId"] = value.Id;

            RaiseSettingsChanged();
        }
    }
}
