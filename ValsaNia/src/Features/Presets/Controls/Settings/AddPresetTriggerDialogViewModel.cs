/*
 * Builds the list of preset triggers a user can pick from, grouped into a General group and one
 * group per amplifier or music player registration. LoadAvailableTriggers gathers registrations
 * from every provider and splits them by whether they name audio components and by category. It
 * then fills the unfiltered _allGroups through BuildGeneralGroup and BuildDeviceGroups and calls
 * ApplyFilter. ApplyFilter rebuilds the bound GroupedTriggers and the flat AvailableTriggers from
 * _allGroups on every load and every FilterText change. Triggers already on the preset are kept in
 * the list and marked, not removed.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings;

internal class AddPresetTriggerDialogViewModel : BaseViewModel
{
    #region Fields

    /// <summary>
    /// True when the current filter leaves no trigger at all; recomputed at the end of each
    /// ApplyFilter run.
    /// </summary>
    private bool _noTriggersAvailable;

    private string _filterText = string.Empty;
    /// <summary>
    /// Unfiltered groups from the last LoadAvailableTriggers call; ApplyFilter reads them but never
    /// changes them, so clearing the filter restores the full list.
    /// </summary>
    private readonly List<PresetTriggerGroup> _allGroups = [];

    #endregion

    #region Properties

    /// <summary>
    /// Flat list of the triggers shown after filtering; it holds the same instances as the groups
    /// in GroupedTriggers.
    /// </summary>
    public ObservableCollection<AvailablePresetTrigger> AvailableTriggers { get; } = [];

    public ObservableCollection<PresetTriggerGroup> GroupedTriggers { get; } = [];

    public bool NoTriggersAvailable
    {
        get => _noTriggersAvailable;
        set => SetField(ref _noTriggersAvailable, value);
    }

    public string FilterText
    {
        get => _filterText;
        set
        {
            // Refilters only when SetField reports a change.
            if (SetField(ref _filterText, value))
            {
                ApplyFilter();
            }
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// A blank or whitespace-only filter keeps every trigger. Otherwise a trigger stays if the
    /// trimmed filter occurs, ignoring case, in its group name, display name, description or
    /// component display name. For example, filter "amp" keeps every trigger of a group named
    /// "Amplifier" even when no trigger text contains it.
    /// </summary>
    private void ApplyFilter()
    {
        var filter = _filterText.Trim();

        GroupedTriggers.Clear();
        AvailableTriggers.Clear();

        foreach (var group in _allGroups)
        {
            var filteredTriggers = string.IsNullOrEmpty(filter)
                ? group.Triggers.ToList()
                : group.Triggers.Where(t =>
                    group.GroupName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || t.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || t.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || (t.AudioComponent?.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                ).ToList();

            // Groups with no matching trigger are left out of GroupedTriggers.
            if (filteredTriggers.Count == 0)
            {
                continue;
            }

            // A new group is built so the original in _allGroups keeps its full trigger list;
            // every display property is copied across.
            var filteredGroup = new PresetTriggerGroup(group.GroupName, group.GroupIcon)
            {
                IsDeviceGroup = group.IsDeviceGroup,
                DeviceIcon = group.DeviceIcon,
                AudioComponentId = group.AudioComponentId,
                StatusIcon = group.StatusIcon,
                StatusBrush = group.StatusBrush,
                StatusText = group.StatusText
            };

            foreach (var trigger in filteredTriggers)
            {
                filteredGroup.Triggers.Add(trigger);
                AvailableTriggers.Add(trigger);
            }

            GroupedTriggers.Add(filteredGroup);
        }

        // This is computed from the filtered list, so an active filter with no match also reports
        // no triggers available.
        NoTriggersAvailable = AvailableTriggers.Count == 0;
    }

    /// <summary>
    /// Loads available triggers from providers and audio components, including AudioComponentRegistration matching.
    /// </summary>
    public void LoadAvailableTriggers(
        IProvidePresetTriggers[] providers,
        string[] alreadyAddedTriggerKeys,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        // Loading again discards everything from a previous load before repopulating.
        AvailableTriggers.Clear();
        GroupedTriggers.Clear();
        _allGroups.Clear();

        // Collect all registrations from all providers
        var allRegistrations = new List<PresetTriggerRegistration>();
        foreach (var provider in providers)
        {
            allRegistrations.AddRange(provider.GetPresetTriggers());
        }

        // Separate into three groups:
        // 1. General - AudioComponentIds == null AND PresetTrigger.Category == "General"
        // 2. Amplifiers/Players - AudioComponentIds == null AND PresetTrigger.Category != "General"
        // 3. Component-specific - defined per audio component registrations below

        var generalRegistrations = allRegistrations.Where(r => r.AudioComponentIds == null && r.PresetTrigger.Category == "General").ToList();
        // Registrations without component IDs whose category is not General feed the device groups
        // by category match.
        var categoryRegistrations = allRegistrations.Where(r => r.AudioComponentIds == null && r.PresetTrigger.Category != "General").ToList();
        // Registrations that name component IDs are attached only to those components.
        var componentSpecificRegistrations = allRegistrations.Where(r => r.AudioComponentIds != null).ToList();

        if (generalRegistrations.Count > 0)
        {
            BuildGeneralGroup(generalRegistrations, alreadyAddedTriggerKeys);
        }

        // Device groups are skipped only when neither kind of device trigger exists.
        if (categoryRegistrations.Count > 0 || componentSpecificRegistrations.Count > 0)
        {
            BuildDeviceGroups(categoryRegistrations, componentSpecificRegistrations, audioComponentRegistry, audioComponentManager, alreadyAddedTriggerKeys);
        }

        // Runs even when nothing was found, so NoTriggersAvailable is set and any existing
        // FilterText applies to the new load.
        ApplyFilter();
    }

    /// <summary>
    /// General triggers use their bare Id as the key for the already-added check. A trigger that
    /// allows multiple instances is never marked as added.
    /// </summary>
    private void BuildGeneralGroup(List<PresetTriggerRegistration> generalRegistrations, string[] alreadyAddedTriggerKeys)
    {
        var generalGroup = new PresetTriggerGroup("General", "\uE770"); // Settings/General icon

        foreach (var registration in generalRegistrations)
        {
            var trigger = registration.PresetTrigger;
            var triggerKey = trigger.Id;

            var availableTrigger = new AvailablePresetTrigger(trigger)
            {
                IsAlreadyAdded = !trigger.AllowMultipleInstances && alreadyAddedTriggerKeys.Contains(triggerKey)
            };

            generalGroup.Triggers.Add(availableTrigger);
        }

        // Adds the group only when it holds at least one trigger.
        if (generalGroup.Triggers.Count > 0)
        {
            _allGroups.Add(generalGroup);
        }
    }

    /// <summary>
    /// Makes one group per registered amplifier or music player, ordered by display name. Each
    /// group holds the category triggers that match the component's types, followed by the triggers
    /// whose AudioComponentIds include the component's Id. Components with neither are skipped.
    /// Status fields come from the matching active component when one exists.
    /// </summary>
    private void BuildDeviceGroups(
        List<PresetTriggerRegistration> categoryRegistrations,
        List<PresetTriggerRegistration> componentSpecificRegistrations,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        string[] alreadyAddedTriggerKeys)
    {
        var registrations = audioComponentRegistry.GetAllRegistrations(AudioComponentType.Amplifier, AudioComponentType.MusicPlayer)
            .OrderBy(r => r.DisplayName)
            .ToArray();
        // Read once and used to look up the current status of each registration.
        var activeComponents = audioComponentManager.ActiveComponents;
        foreach (var registration in registrations)
        {
            // Get category-level triggers from both Amplifier and Music Player providers
            // that match this component's types
            var typeTriggers = categoryRegistrations
                .Where(r => (r.PresetTrigger.Category == "Amplifier" && registration.ComponentTypes.Contains(AudioComponentType.Amplifier)) ||
                            (r.PresetTrigger.Category == "Music Player" && registration.ComponentTypes.Contains(AudioComponentType.MusicPlayer)))
                .Select(r => r.PresetTrigger)
                .ToList();

            // Get component-specific triggers for this component
            var specificTriggers = componentSpecificRegistrations
                .Where(r => r.AudioComponentIds!.Contains(registration.Id))
                .Select(r => r.PresetTrigger)
                .ToList();

            // Combine both lists
            var triggers = new List<IPresetTrigger>();
            // Category triggers come first, then component-specific ones, and the group shows them
            // in that order.
            triggers.AddRange(typeTriggers);
            triggers.AddRange(specificTriggers);

            if (triggers.Count == 0)
            {
                continue;
            }

            var audioComponent = new CompactAudioComponentItem(registration);
            // Set initial status
            var component = activeComponents.FirstOrDefault(c => c.Id == registration.Id);
            // A registered component that is not currently active keeps the item's initial status.
            if (component is not null)
            {
                audioComponent.UpdateStatus(component.Status);
            }

            // Use device type icon based on the first component type
            var categoryIcon = registration.ComponentTypes.Contains(AudioComponentType.Amplifier)
                ? "\uE7F5" // Equalizer/Amplifier icon
                : "\uE8D6"; // Speaker/MusicPlayer icon

            // DeviceIcon is null when the item's Icon is not a BitmapImage.
            var deviceGroup = new PresetTriggerGroup(registration.DisplayName, categoryIcon)
            {
                IsDeviceGroup = true,
                DeviceIcon = audioComponent.Icon as System.Windows.Media.Imaging.BitmapImage,
                AudioComponentId = registration.Id,
                StatusIcon = audioComponent.StatusIcon,
                StatusBrush = audioComponent.StatusBrush,
                StatusText = audioComponent.StatusText
            };

            foreach (var trigger in triggers)
            {
                // Device trigger keys join the trigger Id and the component Id. For example,
                // trigger "t1" on component "c2" gives "t1:c2", so the same trigger can be marked
                // added for one device and not another.
                var triggerKey = $"{trigger.Id}:{registration.Id}";
                var availableTrigger = new AvailablePresetTrigger(trigger)
                {
                    AudioComponentId = registration.Id,
                    AudioComponent = audioComponent,
                    IsAlreadyAdded = !trigger.AllowMultipleInstances && alreadyAddedTriggerKeys.Contains(triggerKey)
                };

                deviceGroup.Triggers.Add(availableTrigger);
            }

            // No emptiness check is needed here because groups with no triggers were skipped
            // above.
            _allGroups.Add(deviceGroup);
        }
    }

    #endregion
}
