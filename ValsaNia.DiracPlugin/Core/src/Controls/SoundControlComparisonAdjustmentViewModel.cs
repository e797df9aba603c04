/*
 * Edits one sound control setting within a comparison group: which control it targets, plus a
 * value text or an option id depending on the control's kind. The chosen control is tracked both
 * as an object and as its Key. EndRefresh can then find it again in the shared AvailableControls
 * after that list is rebuilt. ValidationMessage checks the edited value against the control's kind
 * and range, and Description shows it as text.
 */
using System.Linq;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed class SoundControlComparisonAdjustmentViewModel : DiracViewModel
{
    private SoundControlTarget? _selectedControl;
    private string? _controlKey;
    private string _valueText = string.Empty;
    private string? _selectedOptionId;
    /// <summary>
    /// While set by BeginRefresh, the SelectedControl and SelectedOptionId setters ignore writes,
    /// so that bindings cannot clear the selection while the control list changes.
    /// </summary>
    private bool _refreshing;

    public SoundControlComparisonAdjustmentViewModel(
        System.Collections.ObjectModel.ObservableCollection<SoundControlTarget> availableControls,
        Action<SoundControlComparisonAdjustmentViewModel> remove)
    {
        AvailableControls = availableControls;
        RemoveCommand = CreateCommand(_ => remove(this));
    }

    public System.Collections.ObjectModel.ObservableCollection<SoundControlTarget> AvailableControls { get; }
    public ICommand RemoveCommand { get; }
    /// <summary>
    /// Falls back to the stored key when the control is no longer in AvailableControls, so a
    /// missing target still keeps its identity.
    /// </summary>
    public string? ControlKey => SelectedControl?.Key ?? _controlKey;
    public bool IsRange => SelectedControl?.Control.Kind == SoundControlKind.Range;
    public bool IsToggle => SelectedControl?.Control.Kind == SoundControlKind.Toggle;
    public bool IsChoice => SelectedControl?.Control.Kind == SoundControlKind.Choice;
    public IReadOnlyList<SoundControlOption> Options => SelectedControl?.Control.Options ?? [];

    public string RangeHint =>
        IsRange
            ? $"{SelectedControl!.Control.Minimum:G} to {SelectedControl.Control.Maximum:G} {SelectedControl.Control.Unit} · step {SelectedControl.Control.Step:G}"
            : string.Empty;

    public SoundControlTarget? SelectedControl
    {
        get => _selectedControl;
        set
        {
            if (_refreshing || !SetField(ref _selectedControl, value))
                return;

            _controlKey = value?.Key;
            // Picking a control resets the value text and option id to the control's current
            // state, then raises change for every property.
            _valueText = value?.Control.Value.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            _selectedOptionId = value?.Control.SelectedOptionId;
            OnPropertyChanged(null);
        }
    }

    public string ValueText
    {
        get => _valueText;
        set
        {
            if (!SetField(ref _valueText, value))
                return;

            OnPropertyChanged(nameof(IsOn));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool IsOn
    {
        // Parses with the current culture and is true only for exactly 1, so "0.5" or unparsable
        // text reads as Off.
        get => double.TryParse(ValueText, out var val) && val == 1;
        set => ValueText = value ? "1" : "0";
    }

    public string? SelectedOptionId
    {
        get => _selectedOptionId;
        set
        {
            if (_refreshing || !SetField(ref _selectedOptionId, value))
                return;

            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool HasValidationMessage => ValidationMessage.Length > 0;

    public string Description
    {
        get
        {
            if (SelectedControl is null)
                return "Unavailable control";
            if (IsChoice)
                return $"{SelectedControl.Control.Name}: {Options.FirstOrDefault(option => option.Id == SelectedOptionId)?.Name}";
            return IsToggle
                ? $"{SelectedControl.Control.Name}: {(IsOn ? "On" : "Off")}"
                : $"{SelectedControl.Control.Name}: {ValueText} {SelectedControl.Control.Unit}".TrimEnd();
        }
    }

    public string ValidationMessage
    {
        get
        {
            var control = SelectedControl?.Control;
            if (control is null)
                return "Choose a sound control.";
            // A choice is valid only when exactly one option has the selected id, so a null id or
            // a duplicated option id fails.
            if (IsChoice)
                return Options.Count(option => option.Id == SelectedOptionId) == 1 ? string.Empty : "Choose an available option.";

            if (!double.TryParse(ValueText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value))
                return "Enter a valid value.";
            if (IsToggle)
            {
                return value == 0 || value == 1 ? string.Empty : "Choose On or Off.";
            }

            // Checks the control's own range definition before the value. A non-positive step
            // would otherwise break the step test below.
            if (!double.IsFinite(control.Minimum) || !double.IsFinite(control.Maximum) || !double.IsFinite(control.Step) || control.Step <= 0 || control.Maximum < control.Minimum)
                return "This control has an invalid range.";
            if (value < control.Minimum || value > control.Maximum)
                return $"Enter a value from {control.Minimum:G} to {control.Maximum:G}.";
            // Counts steps from Minimum. For example, with Minimum 0 and Step 0.5, 1.5 gives 3
            // steps and passes, while 1.25 gives 2.5 and fails. The 0.000001 tolerance absorbs
            // floating-point error.
            var steps = (value - control.Minimum) / control.Step;
            return Math.Abs(steps - Math.Round(steps)) < 0.000001 ? string.Empty : $"Use steps of {control.Step:G}.";
        }
    }

    public void BeginRefresh() => _refreshing = true;

    public void EndRefresh()
    {
        // Looks up the control again by its saved key. If it has disappeared, SelectedControl
        // becomes null and validation asks for a control, while ControlKey still reports the old
        // key.
        _selectedControl = AvailableControls.FirstOrDefault(control => control.Key == _controlKey);
        OnPropertyChanged(null);
        _refreshing = false;
    }

    /// <summary>
    /// Writes the fields directly rather than through the setters. This keeps restored values from
    /// being overwritten by the control's current value, and it works even while refreshing.
    /// </summary>
    public void RestoreTarget(string? controlKey, string valueText, string? selectedOptionId)
    {
        _controlKey = controlKey;
        _selectedControl = AvailableControls.FirstOrDefault(control => control.Key == controlKey);
        _valueText = valueText;
        _selectedOptionId = selectedOptionId;
        OnPropertyChanged(null);
    }

    /// <summary>
    /// Copies the private key too, so a copy of an adjustment whose control is unavailable keeps
    /// the same key.
    /// </summary>
    public void CopyTargetFrom(SoundControlComparisonAdjustmentViewModel source)
    {
        _selectedControl = source.SelectedControl;
        _controlKey = source._controlKey;
        _valueText = source.ValueText;
        _selectedOptionId = source.SelectedOptionId;
        OnPropertyChanged(null);
    }
}
