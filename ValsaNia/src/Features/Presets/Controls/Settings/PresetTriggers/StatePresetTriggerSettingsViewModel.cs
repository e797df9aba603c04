/*
 * Edits state-based triggers whose fields depend on the trigger id: an optional event from
 * PresetTriggerOptions, a minute count for "PlaybackInactivePresetTrigger", and a device filter
 * for "ActiveDeviceChangedPresetTrigger". The constructor restores each value from the parameters
 * and calls Save once, so defaults such as the first event and 20 minutes are written back. On a
 * selection trigger, changing the event reloads the device list for the new component type.
 */
using System.Collections.ObjectModel;
using ValsaNia.Controls.Presets;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.Presets.StandardPresetTriggers;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

internal sealed class StatePresetTriggerSettingsViewModel : PresetTriggerSettingsViewModel
{
    private readonly IAudioComponentRegistry _registry;
    private PresetTriggerOption? _selectedEvent;
    private TriggerDeviceOption? _selectedDevice;
    private int _minutes;

    public StatePresetTriggerSettingsViewModel(IPresetTrigger trigger, PresetTriggerSettings settings, IAudioComponentRegistry registry) : base(trigger, settings)
    {
        _registry = registry;
        Options = PresetTriggerOptions.For(trigger.Id);
        // An absent or unmatched "Event" falls back to the first option. With no options the event
        // stays null and Save leaves "Event" untouched.
        _selectedEvent = Options.FirstOrDefault(option => option.Value == settings.Parameters.GetValueOrDefault("Event")) ?? Options.FirstOrDefault();
        _minutes = PresetTriggerOptions.InactiveMinutes(settings) ?? 20;
        if (IsSelectionTrigger) LoadDevices(settings.Parameters.GetValueOrDefault("SelectedDeviceId"));
        Save();
    }

    public PresetTriggerOption[] Options { get; }
    public ObservableCollection<TriggerDeviceOption> Devices { get; } = [];
    public bool ShowEvent => Options.Length != 0;
    public bool IsInactivityTrigger => PresetTrigger.Id == "PlaybackInactivePresetTrigger";
    public bool IsSelectionTrigger => PresetTrigger.Id == "ActiveDeviceChangedPresetTrigger";
    public string Explanation => PresetTrigger.Description;

    public PresetTriggerOption? SelectedEvent
    {
        get => _selectedEvent;
        // LoadDevices(null) resets to the "any device" entry, because the list now holds
        // components of a possibly different type.
        set { if (!SetField(ref _selectedEvent, value)) return; if (IsSelectionTrigger) LoadDevices(null); Save(); }
    }

    public TriggerDeviceOption? SelectedDevice
    {
        get => _selectedDevice;
        set { if (SetField(ref _selectedDevice, value)) Save(); }
    }

    public int Minutes
    {
        get => _minutes;
        set { if (value is < 1 or > 1440) throw new ArgumentOutOfRangeException(nameof(value)); if (SetField(ref _minutes, value)) Save(); }
    }

    private void LoadDevices(string? selectedId)
    {
        Devices.Clear();
        Devices.Add(new TriggerDeviceOption("", "Any device for this role"));
        // Only the "Amplifier" event lists amplifiers; any other event, or none, lists music
        // players.
        var type = SelectedEvent?.Value == "Amplifier" ? AudioComponentType.Amplifier : AudioComponentType.MusicPlayer;
        foreach (var device in _registry.GetAllRegistrations([type]).OrderBy(device => device.DisplayName))
            Devices.Add(new TriggerDeviceOption(device.Id, device.DisplayName));
        // Assigning the field rather than the property avoids calling Save mid-load; the
        // notification below updates the binding.
        _selectedDevice = Devices.FirstOrDefault(device => device.Id == selectedId);
        if (_selectedDevice is null && !string.IsNullOrEmpty(selectedId))
        {
            _selectedDevice = new TriggerDeviceOption(selectedId, selectedId + " (unavailable)");
            Devices.Add(_selectedDevice);
        }
        // A null id matches nothing, so it falls back to the "any device" entry at index 0; an
        // empty id already matched that entry.
        _selectedDevice ??= Devices[0];
        OnPropertyChanged(nameof(SelectedDevice));
    }

    private void Save()
    {
        if (SelectedEvent is not null) Settings.Parameters["Event"] = SelectedEvent.Value;
        if (IsInactivityTrigger) Settings.Parameters["Minutes"] = Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An empty id means any device of the role.
        if (IsSelectionTrigger) Settings.Parameters["SelectedDeviceId"] = SelectedDevice?.Id ?? "";
        RaiseSettingsChanged();
    }
}
