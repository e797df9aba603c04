/*
 * Builds the contents of a dialog that lists scene actions a user can add. LoadAvailableActions
 * gathers registrations from every provider and splits them into general, category-based and
 * component-specific sets. General registrations form one group, and the other two sets are
 * matched against each registered amplifier or music-player device to form one group per device
 * that has any actions. These groups make up the master list in _allGroups. ApplyFilter then
 * rebuilds the bound GroupedActions and flat AvailableActions collections from that list using
 * FilterText. Actions that are already added stay listed but are flagged through IsAlreadyAdded.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Scenes;

namespace ValsaNia.Features.Scenes.Controls.Settings;

/// <summary>
/// Represents a group of scene actions for display in the dialog
/// Device groups show status icon and brush from the backing audio component; general groups leave those fields at default.
/// </summary>
internal class SceneActionGroup
{
    public SceneActionGroup(string groupName, string groupIcon)
    {
        GroupName = groupName;
        GroupIcon = groupIcon;
    }

    public string GroupName { get; }
    public string GroupIcon { get; }
    /// <summary>
    /// The AvailableSceneAction objects in this collection are shared with the filtered copies
    /// built by ApplyFilter, so a change to IsAlreadyAdded shows in both.
    /// </summary>
    public ObservableCollection<AvailableSceneAction> Actions { get; } = [];

    /// <summary>
    /// Device image for device groups
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage? DeviceIcon { get; init; }

    /// <summary>
    /// Status icon glyph for device groups
    /// </summary>
    public string? StatusIcon { get; init; }

    /// <summary>
    /// Status icon brush for device groups
    /// </summary>
    public System.Windows.Media.Brush? StatusBrush { get; init; }

    /// <summary>
    /// Status text for device groups
    /// </summary>
    public string? StatusText { get; init; }

    /// <summary>
    /// True when this group represents an audio component device rather than a general category
    /// </summary>
    public bool IsDeviceGroup { get; init; }

    /// <summary>
    /// The audio component id this device group belongs to; null for general categories
    /// </summary>
    public string? AudioComponentId { get; init; }
}

/// <summary>
/// Represents an available scene action for display in the dialog
/// </summary>
public class AvailableSceneAction : BaseViewModel
{
    /// <summary>
    /// Backs IsAlreadyAdded; SetField raises change notification so the dialog can update the
    /// entry's state.
    /// </summary>
    private bool _isAlreadyAdded;

    public AvailableSceneAction(ISceneAction sceneAction)
    {
        SceneAction = sceneAction;
    }

    public ISceneAction SceneAction { get; }
    public string DisplayName => SceneAction.DisplayName;
    public string Description => SceneAction.Description;
    /// <summary>
    /// This is the bare action id; device-group entries are marked as added using a composite key
    /// of this id, ":" and the component id, so the key is not this value alone.
    /// </summary>
    public string ActionType => SceneAction.Id;
    public string? AudioComponentId { get; init; }
    public CompactAudioComponentItem? AudioComponent { get; init; }
    public bool HasAudioComponent => AudioComponent is not null;
    public bool IsAlreadyAdded
    {
        get => _isAlreadyAdded;
        set => SetField(ref _isAlreadyAdded, value);
    }
}

/// <summary>
/// View model for the Add Scene Action dialog
/// </summary>
internal class AddSceneActionDialogViewModel : BaseViewModel
{
    private bool _noActionsAvailable;
    private string _filterText = string.Empty;
    /// <summary>
    /// Unfiltered master list of groups; it is never bound directly, and ApplyFilter copies from it
    /// each time.
    /// </summary>
    private readonly List<SceneActionGroup> _allGroups = [];

    public ObservableCollection<AvailableSceneAction> AvailableActions { get; } = [];
    public ObservableCollection<SceneActionGroup> GroupedActions { get; } = [];

    public bool NoActionsAvailable
    {
        get => _noActionsAvailable;
        set => SetField(ref _noActionsAvailable, value);
    }

    public string FilterText
    {
        get => _filterText;
        set
        {
            // The filter is reapplied only when SetField reports that the text actually changed.
            if (SetField(ref _filterText, value))
            {
                ApplyFilter();
            }
        }
    }

    private void ApplyFilter()
    {
        // Trimming makes a whitespace-only filter count as empty, which shows every action of
        // every group.
        var filter = _filterText.Trim();
        // Both bound collections are emptied and rebuilt from _allGroups, so nothing from the
        // previous filter remains.
        GroupedActions.Clear();
        AvailableActions.Clear();

        foreach (var group in _allGroups)
        {
            // A match on the group name keeps every action in that group; e.g. filter "amp"
            // against a group named "Amp 2" keeps all its actions even when no action text
            // contains "amp".
            var filteredActions = string.IsNullOrEmpty(filter)
                ? group.Actions.ToList()
                : group.Actions.Where(a =>
                    group.GroupName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    a.Description.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (a.AudioComponent?.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                ).ToList();

            // Groups left with no matching actions are dropped from the view.
            if (filteredActions.Count > 0)
            {
                // A new group with copied icon and status fields is built so the filtered view
                // looks like the original without changing its Actions.
                var filteredGroup = new SceneActionGroup(group.GroupName, group.GroupIcon)
                {
                    IsDeviceGroup = group.IsDeviceGroup,
                    DeviceIcon = group.DeviceIcon,
                    AudioComponentId = group.AudioComponentId,
                    StatusIcon = group.StatusIcon,
                    StatusBrush = group.StatusBrush,
                    StatusText = group.StatusText
                };
                foreach (var action in filteredActions)
                {
                    filteredGroup.Actions.Add(action);
                    AvailableActions.Add(action);
                }
                GroupedActions.Add(filteredGroup);
            }
        }

        // True when nothing was loaded or when the filter matches no action.
        NoActionsAvailable = AvailableActions.Count == 0;
    }

    /// <summary>
    /// Loads available scene actions from the given providers, respecting already-added actions.
    /// Actions are grouped into General and per-device sections based on metadata.
    /// </summary>
    public void LoadAvailableActions(
        IProvideSceneActions[] providers,
        string[] alreadyAddedActionTypes,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        // All three collections are reset so that calling this again does not duplicate groups.
        AvailableActions.Clear();
        GroupedActions.Clear();
        _allGroups.Clear();

        var allRegistrations = new List<SceneActionRegistration>();
        foreach (var provider in providers)
        {
            allRegistrations.AddRange(provider.GetSceneActions());
        }

        // IsGeneral takes precedence over AudioComponentIds. Non-general registrations with null
        // ids are matched to devices by category, and those with ids are tied only to the listed
        // components.
        var generalRegistrations = allRegistrations.Where(r => r.IsGeneral).ToList();
        var categoryRegistrations = allRegistrations.Where(r => !r.IsGeneral && r.AudioComponentIds == null).ToList();
        var componentSpecificRegistrations = allRegistrations.Where(r => !r.IsGeneral && r.AudioComponentIds != null).ToList();

        // General group
        if (generalRegistrations.Count > 0)
        {
            var generalGroup = new SceneActionGroup("General", "\uE768");
            foreach (var registration in generalRegistrations)
            {
                var availableAction = new AvailableSceneAction(registration.SceneAction)
                {
                    IsAlreadyAdded = alreadyAddedActionTypes.Contains(registration.SceneAction.Id)
                };
                generalGroup.Actions.Add(availableAction);
            }
            _allGroups.Add(generalGroup);
        }

        // Build per-device groups from audio component registry (applies to both category and component-specific actions)
        if (categoryRegistrations.Count > 0 || componentSpecificRegistrations.Count > 0)
        {
            // Device groups are appended after the General group, so General is listed first.
            BuildDeviceGroups(categoryRegistrations, componentSpecificRegistrations, audioComponentRegistry, audioComponentManager, alreadyAddedActionTypes);
        }

        // The current FilterText is applied here, so a filter typed before loading still takes
        // effect.
        ApplyFilter();
    }

    /// <summary>
    /// Adds one group per registered amplifier or music-player device that ends up with at least
    /// one action. Each action entry in a group carries that device's id and its
    /// CompactAudioComponentItem.
    /// </summary>
    private void BuildDeviceGroups(
        List<SceneActionRegistration> categoryRegistrations,
        List<SceneActionRegistration> componentSpecificRegistrations,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        string[] alreadyAddedActionTypes)
    {
        var registeredDevices = audioComponentRegistry.GetAllRegistrations(
            AudioComponentType.Amplifier, AudioComponentType.MusicPlayer);
        var activeComponents = audioComponentManager.ActiveComponents;

        foreach (var registration in registeredDevices)
        {
            // && binds tighter than ||, so "Amplifier" actions match devices whose types include
            // Amplifier, and "Music Player" actions match devices whose types include MusicPlayer.
            // A device with both types gets both sets. Category actions come before
            // component-specific ones in the group.
            var orderedActions = categoryRegistrations
                .Where(r =>
                    r.SceneAction.Category == "Amplifier" && registration.ComponentTypes.Contains(AudioComponentType.Amplifier) ||
                    r.SceneAction.Category == "Music Player" && registration.ComponentTypes.Contains(AudioComponentType.MusicPlayer))
                .Select(r => r.SceneAction)
                .ToList();

            // The list holds only registrations with non-null AudioComponentIds, so this selects
            // actions naming this device's id.
            var componentActions = componentSpecificRegistrations
                .Where(r => r.AudioComponentIds!.Contains(registration.Id))
                .Select(r => r.SceneAction)
                .ToList();

            orderedActions.AddRange(componentActions);

            // Devices with no matching actions get no group.
            if (orderedActions.Count == 0)
                continue;

            var item = new CompactAudioComponentItem(registration);
            // Status is updated only when the device is among the active components; otherwise the
            // item keeps the status it was created with.
            var component = activeComponents.FirstOrDefault(c => c.Id == registration.Id);
            if (component is not null)
                item.UpdateStatus(component.Status);

            // A device that has both types gets the Amplifier glyph.
            string groupIcon = registration.ComponentTypes.Contains(AudioComponentType.Amplifier) ? "\uE7F5" : "\uE8D6";
            var categoryGroup = new SceneActionGroup(registration.DisplayName, groupIcon)
            {
                IsDeviceGroup = true,
                DeviceIcon = item.Icon as System.Windows.Media.Imaging.BitmapImage,
                AudioComponentId = registration.Id,
                StatusIcon = item.StatusIcon,
                StatusBrush = item.StatusBrush,
                StatusText = item.StatusText
            };

            foreach (var action in orderedActions)
            {
                // For action id "x" on device "d1" the key is "x:d1", so the same action is
                // tracked separately on each device.
                var actionKey = action.Id + ":" + registration.Id;
                var availableAction = new AvailableSceneAction(action)
                {
                    AudioComponentId = registration.Id,
                    AudioComponent = item,
                    IsAlreadyAdded = alreadyAddedActionTypes.Contains(actionKey)
                };
                categoryGroup.Actions.Add(availableAction);
            }

            _allGroups.Add(categoryGroup);
        }
    }
}
