/*
 * Lets a user pick one sound control on the action's device and set its target value or option,
 * keeping the choice in the action's settings parameters. The constructor first restores the saved
 * control from its serialized definition, then starts an unawaited LoadControls that asks the
 * connected device's sound-control capability for the action's component type and rebuilds
 * Controls. User edits pass through the SelectedControl, OptionId and ValueText setters into
 * SaveSettings, which validates, writes the parameters and raises the settings change. While
 * IsLoading is true, the control and option setters ignore changes, so values arriving while the
 * list is rebuilt are not saved. Values are shown in the current culture and stored in the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Presets.StandardPresetActions;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>
/// Lets a user configure a <see cref="SetSoundControlPresetAction"/>.
/// </summary>
internal sealed class SetSoundControlPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    private readonly IAudioComponentManager _components;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;
    /// <summary>
    /// Taken from the action once and used by LoadControls to choose which capability's controls
    /// are offered.
    /// </summary>
    private readonly AudioComponentType _componentType;

    /// <summary>
    /// Restore and load write this field directly instead of going through the setter, so neither
    /// of them triggers a save.
    /// </summary>
    private SoundControl? _selectedControl;
    /// <summary>
    /// Text in current-culture number format, parsed again by validation, saving and ToggleValue.
    /// </summary>
    private string _valueText;
    private string? _optionId;
    private string _status;
    private string _validationMessage;
    private bool _isLoading;

    /// <summary>Creates the settings view model.</summary>
    public SetSoundControlPresetActionSettingsViewModel(
        IPresetAction action,
        PresetActionSettings settings,
        IAudioComponentManager components,
        IAudioComponentCapabilitiesResolver capabilities)
        : base(action, settings)
    {
        _components = components;
        _capabilities = capabilities;
        // The cast requires the action to be a SetSoundControlPresetAction; any other action
        // throws InvalidCastException here.
        _componentType = ((SetSoundControlPresetAction)action).ComponentType;
        _valueText = string.Empty;
        _status = string.Empty;
        _validationMessage = string.Empty;
        Controls = new ObservableCollection<SoundControl>();

        LoadControlsCommand = new AsyncRelayCommand(LoadControls, () => !IsLoading);

        // Restoring before loading lets the saved control appear even when the device is offline
        // or its load fails.
        RestoreSavedControl();

        // The first load runs without being awaited; Loading exposes its task so callers can wait
        // for it.
        Loading = LoadControls();
    }

    /// <summary>The available sound controls.</summary>
    public ObservableCollection<SoundControl> Controls { get; }

    /// <summary>Command that refreshes the available controls.</summary>
    public System.Windows.Input.ICommand LoadControlsCommand { get; }

    internal Task Loading { get; }

    /// <summary>Indicates whether controls are loading.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // CanChooseControl depends on IsLoading, so its change is raised together with this
            // one.
            if (SetField(ref _isLoading, value))
                OnPropertyChanged(nameof(CanChooseControl));
        }
    }

    /// <summary>Whether a sound control can be chosen.</summary>
    public bool CanChooseControl => !IsLoading && Controls.Count > 0;

    /// <summary>Loading status.</summary>
    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    /// <summary>Validation message.</summary>
    public string ValidationMessage
    {
        get => _validationMessage;
        private set => SetField(ref _validationMessage, value);
    }

    /// <summary>Whether the selected control is a choice control.</summary>
    public bool IsChoice => SelectedControl?.Kind == SoundControlKind.Choice;

    /// <summary>The available options of a choice control.</summary>
    public IReadOnlyList<SoundControlOption> Options => SelectedControl?.Options ?? Array.Empty<SoundControlOption>();

    /// <summary>The id of the option to select.</summary>
    public string? OptionId
    {
        get => _optionId;
        set
        {
            // Ignored while loading, and nothing is saved when the value is unchanged.
            if (IsLoading || !SetField(ref _optionId, value))
                return;
            SaveSettings();
        }
    }

    /// <summary>Whether the selected control is a range.</summary>
    public bool IsRange => SelectedControl?.Kind == SoundControlKind.Range;

    /// <summary>Whether the selected control is a toggle.</summary>
    public bool IsToggle => SelectedControl?.Kind == SoundControlKind.Toggle;

    /// <summary>Range constraints as text.</summary>
    public string RangeHint => IsRange
        ? $"{SelectedControl!.Minimum:G} to {SelectedControl.Maximum:G} " +
          $"{SelectedControl.Unit}, step {SelectedControl.Step:G}"
        : string.Empty;

    /// <summary>The control to adjust.</summary>
    public SoundControl? SelectedControl
    {
        get => _selectedControl;
        set
        {
            if (IsLoading || !SetField(ref _selectedControl, value))
                return;
            // Choosing another control resets the option and value to what that control reports,
            // e.g. a Value of 3.5 shows as "3.5", or "3,5" under a comma-decimal culture.
            _optionId = value?.SelectedOptionId;
            _valueText = value?.Value.ToString("G", CultureInfo.CurrentCulture) ?? string.Empty;
            NotifyControlChanged();
            SaveSettings();
        }
    }

    /// <summary>The absolute value as text.</summary>
    public string ValueText
    {
        get => _valueText;
        set
        {
            if (!SetField(ref _valueText, value))
                return;
            OnPropertyChanged(nameof(ToggleValue));
            SaveSettings();
        }
    }

    /// <summary>For a toggle, whether it is on.</summary>
    public bool ToggleValue
    {
        // On only when the text parses to exactly 1; "0", empty or unparsable text reads as off.
        get => double.TryParse(ValueText, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
               && value == 1;
        // Goes through ValueText so a toggle change is validated and saved like a typed value.
        set => ValueText = value ? "1" : "0";
    }

    private void RestoreSavedControl()
    {
        // A missing key leaves the option id null.
        Settings.Parameters.TryGetValue("SoundControlOptionId", out _optionId);
        if (Settings.Parameters.TryGetValue("SoundControlDefinition", out string? definition))
        {
            try
            {
                SoundControl? control = JsonSerializer.Deserialize<SoundControl>(definition);
                // The saved definition is used only when SoundControlId equals its Id; a mismatch
                // or a JsonException leaves no control selected.
                if (control is not null && Settings.Parameters.TryGetValue("SoundControlId", out string? savedId)
                    && savedId == control.Id)
                {
                    Controls.Add(control);
                    _selectedControl = control;
                }
            }
            catch (JsonException)
            {
            }
        }

        // The stored value uses the invariant culture and is converted for display, e.g. "0.5"
        // shows as "0,5" under a comma-decimal culture; NaN and infinities are dropped.
        if (Settings.Parameters.TryGetValue("SoundControlValue", out string? savedValue)
            && double.TryParse(savedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value))
        {
            _valueText = value.ToString("G", CultureInfo.CurrentCulture);
        }

        NotifyControlChanged();
        Validate();
    }

    private async Task LoadControls()
    {
        IsLoading = true;
        Status = "Loading sound controls…";
        try
        {
            Settings.Parameters.TryGetValue("AudioComponentId", out string? id);
            IAudioComponent? component = _components.ActiveComponents.FirstOrDefault(c => c.Id == id);
            // A device that is absent or not Connected ends the load with a hint, leaving the
            // current list and selection as they are.
            if (component?.Status != AudioComponentStatus.Connected)
            {
                Status = "Connect this device, then load its controls. Any saved value is kept.";
                return;
            }

            ISoundControlCapability[] available = _capabilities.GetCapabilitiesFor(component)
                .OfType<ISoundControlCapability>()
                .ToArray();
            // Only sound-control capabilities of this action's component type are candidates for
            // FindCapability.
            ISoundControlCapability? capability =
                available.Where(c => c.ComponentType == _componentType).FindCapability<ISoundControlCapability>();

            if (capability is null)
            {
                ISoundControlCapability? other = available.FirstOrDefault(c =>
                    c.ComponentType != _componentType && c.CapabilityEnabled);
                // Points to the other action only when no capability of this type exists but an
                // enabled one of the other type does; otherwise the status gives a generic
                // message.
                Status = available.Any(c => c.ComponentType == _componentType)
                    ? "This device has no sound controls available for this action."
                    : other is not null
                      ? (other.ComponentType == AudioComponentType.Amplifier
                         ? "These sound controls belong to the amplifier. Replace this action " +
                           "with 'Set Amplifier Sound Control'."
                         : "These sound controls belong to the music player. Replace this action " +
                           "with 'Set Music Player Sound Control'.")
                      : "This device has no sound controls available for this action.";
                return;
            }

            IReadOnlyList<SoundControl> controls = await capability.GetSoundControls();
            Settings.Parameters.TryGetValue("SoundControlId", out string? savedId);
            SoundControl? matching = controls.FirstOrDefault(c => c.Id == savedId);
            // The selection, value and option are captured before clearing, so rebuilding the list
            // does not lose the user's choice.
            SoundControl? previous = _selectedControl;
            string previousValue = _valueText;
            string? previousOption = _optionId;
            // The selection is cleared before the list is emptied.
            _selectedControl = null;
            Controls.Clear();
            foreach (SoundControl control in controls)
            {
                Controls.Add(control);
            }

            // A previously chosen control that the device no longer reports is put back into the
            // list, so the saved choice stays visible and selectable.
            if (matching is null && previous is not null)
            {
                Controls.Add(previous);
                matching = previous;
            }

            // Fields are set directly, so the load itself writes no settings; the earlier value
            // and option are kept even when a different matching control is selected.
            _selectedControl = matching;
            _valueText = previousValue;
            _optionId = previousOption;
            NotifyControlChanged();
            Validate();
            // The "no longer reported" hint appears only when a saved id exists and none of the
            // device's controls has it.
            Status = controls.Count == 0
                ? "This device has no sound controls available."
                : savedId is not null && controls.All(c => c.Id != savedId)
                  ? "The saved control is no longer reported by this device. Choose another control."
                  : "Enable tone controls in an earlier action if the selected control needs them.";
        }
        catch (Exception)
        {
            // Any failure, including one from GetSoundControls, only changes the status; the list
            // and selection stay as they were.
            Status = "Could not load this device's sound controls. Check its connection and try again. " +
                     "Any saved value is kept.";
        }
        finally
        {
            // Resetting here re-enables the setters and CanChooseControl even after a failed or
            // early-ended load.
            IsLoading = false;
        }
    }

    /// <summary>
    /// All of these derive from the selected control or its backing fields, which restore and load
    /// change without their setters.
    /// </summary>
    private void NotifyControlChanged()
    {
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(ValueText));
        OnPropertyChanged(nameof(ToggleValue));
        OnPropertyChanged(nameof(IsRange));
        OnPropertyChanged(nameof(IsChoice));
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(OptionId));
        OnPropertyChanged(nameof(IsToggle));
        OnPropertyChanged(nameof(RangeHint));
    }

    private void Validate()
    {
        if (IsChoice)
        {
            // Valid only when exactly one option has the id, so a missing id, an unknown id or a
            // duplicated id all fail.
            ValidationMessage = Options.Count(o => o.Id == OptionId) == 1
                                ? string.Empty
                                : "Choose an available sound option.";
            return;
        }

        // Non-choice controls need a selection and a current-culture number that
        // SoundControlAdjustmentService.IsValidValue accepts for that control.
        ValidationMessage = SelectedControl is null
            ? "Choose a sound control."
            : !double.TryParse(ValueText, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
              || !SoundControlAdjustmentService.IsValidValue(SelectedControl, value)
              ? "Enter a value within the device's range and step size." : string.Empty;
    }

    private void SaveSettings()
    {
        // ValidationMessage is refreshed first; the parameters below are written whatever it says.
        Validate();
        if (SelectedControl is not null)
        {
            Settings.Parameters["SoundControlId"] = SelectedControl.Id;
            // The full definition is stored so RestoreSavedControl can show the control without
            // asking the device.
            Settings.Parameters["SoundControlDefinition"] = JsonSerializer.Serialize(SelectedControl);
        }
        else
        {
            Settings.Parameters.Remove("SoundControlId");
            Settings.Parameters.Remove("SoundControlDefinition");
        }

        // Choice controls keep only an option id and other kinds keep only a value, so at most one
        // of these two keys remains.
        if (IsChoice)
        {
            if (!string.IsNullOrEmpty(OptionId))
                Settings.Parameters["SoundControlOptionId"] = OptionId!;
            else
                Settings.Parameters.Remove("SoundControlOptionId");
            Settings.Parameters.Remove("SoundControlValue");
        }
        else
        {
            Settings.Parameters.Remove("SoundControlOptionId");
            if (double.TryParse(ValueText, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
                && double.IsFinite(value))
            {
                // The round-trip format in the invariant culture reads back to the same double,
                // e.g. "2,5" typed under a comma-decimal culture is stored as "2.5".
                Settings.Parameters["SoundControlValue"] = value.ToString("R", CultureInfo.InvariantCulture);
            }
            else
            {
                Settings.Parameters.Remove("SoundControlValue");
            }
        }

        RaiseSettingsChanged();
    }
}
