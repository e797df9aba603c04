/*
 * Holds one row of a sound control comparison: the control chosen from a shared list and the
 * value, on/off state or option it should take. The target is remembered by key in _controlKey.
 * When the shared list is rebuilt, BeginRefresh freezes selection writes and EndRefresh rebinds
 * the row to the entry with that key, leaving the row unavailable if none matches.
 * ValidationMessage checks the input against the control's kind and range. Setters raise
 * notifications for the derived properties the view reads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed class SoundControlComparisonAdjustmentViewModel : BaseViewModel
{
    private SoundControlTarget? _selectedControl;
    private string? _controlKey;
    private string _valueText = "";
    private string? _selectedOptionId;
    /// <summary>
    /// True between BeginRefresh and EndRefresh. While it is set, the SelectedControl and
    /// SelectedOptionId setters ignore writes, so a binding that clears the selection during a
    /// rebuild cannot wipe the saved target.
    /// </summary>
    private bool _refreshing;

    public SoundControlComparisonAdjustmentViewModel(
        ObservableCollection<SoundControlTarget> availableControls,
        Action<SoundControlComparisonAdjustmentViewModel> remove)
    {
        AvailableControls = availableControls;
        // The row passes itself to the owner's callback, so the owner decides how removal happens.
        RemoveCommand = new RelayCommand(_ => remove(this));
    }

    public ObservableCollection<SoundControlTarget> AvailableControls { get; }
    public ICommand RemoveCommand { get; }
    /// <summary>
    /// Falls back to the remembered key when no current entry is selected, so the target's identity
    /// survives a refresh that drops the control.
    /// </summary>
    public string? ControlKey => SelectedControl?.Key ?? _controlKey;
    public bool IsRange => SelectedControl?.Control.Kind == SoundControlKind.Range;
    public bool IsToggle => SelectedControl?.Control.Kind == SoundControlKind.Toggle;
    public bool IsChoice => SelectedControl?.Control.Kind == SoundControlKind.Choice;
    public IReadOnlyList<SoundControlOption> Options => SelectedControl?.Control.Options
                                                        ?? Array.Empty<SoundControlOption>();

    /// <summary>
    /// For a control from -10 to 10 in dB with step 0.5, this reads -10 to 10 dB · step 0.5.
    /// </summary>
    public string RangeHint => IsRange
        ? $"{SelectedControl!.Control.Minimum:G} to {SelectedControl.Control.Maximum:G} {SelectedControl.Control.Unit} · step {SelectedControl.Control.Step:G}"
        : "";

    public SoundControlTarget? SelectedControl
    {
        get => _selectedControl;
        set
        {
            if (_refreshing || !SetField(ref _selectedControl, value)) return;
            _controlKey = value?.Key;
            // Picking a control resets the value and option to that control's current ones,
            // formatted with the current culture's separator.
            _valueText = value?.Control.Value.ToString("G", CultureInfo.CurrentCulture) ?? "";
            _selectedOptionId = value?.Control.SelectedOptionId;
            // A null name signals that every property may have changed, since kind, options, hint,
            // description and validation all depend on the control.
            OnPropertyChanged(null);
        }
    }

    public string ValueText
    {
        get => _valueText;
        set
        {
            if (!SetField(ref _valueText, value)) return;
            OnPropertyChanged(nameof(IsOn));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool IsOn
    {
        // Parses with the current culture; anything other than a number equal to 1, including
        // empty text or 2, reads as off.
        get => double.TryParse(ValueText, out var value) && value == 1;
        // Writing through ValueText makes a switch flip raise the same notifications as typed
        // input.
        set => ValueText = value ? "1" : "0";
    }

    public string? SelectedOptionId
    {
        get => _selectedOptionId;
        set
        {
            if (_refreshing || !SetField(ref _selectedOptionId, value)) return;
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool HasValidationMessage => ValidationMessage.Length > 0;

    public string Description
    {
        get
        {
            if (SelectedControl is null) return "Unavailable control";
            if (IsChoice)
                return $"{SelectedControl.Control.Name}: {Options.FirstOrDefault(option => option.Id == SelectedOptionId)?.Name}";
            if (IsToggle) return $"{SelectedControl.Control.Name}: {(IsOn ? "On" : "Off")}";
            // TrimEnd drops the trailing space when the control has no unit.
            return $"{SelectedControl.Control.Name}: {ValueText} {SelectedControl.Control.Unit}".TrimEnd();
        }
    }

    public string ValidationMessage
    {
        get
        {
            var control = SelectedControl?.Control;
            if (control is null) return "Choose a sound control.";
            if (IsChoice)
                return Options.Count(option => option.Id == SelectedOptionId) == 1
                    ? ""
                    : "Choose an available option.";
            if (!double.TryParse(ValueText, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out var value) ||
                !double.IsFinite(value))
                return "Enter a valid value.";
            // Any text that parses to 0 or 1 passes, so 1.0 counts as On.
            if (IsToggle) return value is 0 or 1 ? "" : "Choose On or Off.";
            if (!double.IsFinite(control.Minimum) ||
                !double.IsFinite(control.Maximum) ||
                !double.IsFinite(control.Step) ||
                control.Step <= 0 ||
                control.Maximum < control.Minimum)
                return "This control has an invalid range.";
            if (value < control.Minimum || value > control.Maximum)
                return $"Enter a value from {control.Minimum:G} to {control.Maximum:G}.";
            // With minimum 0 and step 0.5, the value 1.5 gives 3 steps and passes, while 1.2 gives
            // 2.4 and fails. The tolerance absorbs rounding: step 0.1 with value 0.3 gives
            // 2.9999999999999996, which still passes.
            var steps = (value - control.Minimum) / control.Step;
            return Math.Abs(steps - Math.Round(steps)) < 0.000001
                ? ""
                : $"Use steps of {control.Step:G}.";
        }
    }

    public void BeginRefresh() => _refreshing = true;

    /// <summary>
    /// Writes the field directly so the typed value and option are kept. Notification runs before
    /// _refreshing clears, so bindings reacting to it still cannot overwrite the selection.
    /// </summary>
    public void EndRefresh()
    {
        _selectedControl = AvailableControls.FirstOrDefault(control => control.Key == _controlKey);
        OnPropertyChanged(null);
        _refreshing = false;
    }

    /// <summary>
    /// Bypasses the setters so the restored value and option are not replaced by the control's
    /// current ones. A key missing from the list leaves SelectedControl null while ControlKey still
    /// reports the key.
    /// </summary>
    public void RestoreTarget(string? controlKey, string valueText, string? selectedOptionId)
    {
        _controlKey = controlKey;
        _selectedControl = AvailableControls
            .FirstOrDefault(control => control.Key == controlKey);
        _valueText = valueText;
        _selectedOptionId = selectedOptionId;
        OnPropertyChanged(null);
    }

    /// <summary>
    /// Copies the source's private _controlKey rather than ControlKey, so an unavailable source
    /// yields an unavailable copy that remembers the same key.
    /// </summary>
    public void CopyTargetFrom(
        SoundControlComparisonAdjustmentViewModel source)
    {
        _selectedControl = source.SelectedControl;
        _controlKey = source._controlKey;
        _valueText = source.ValueText;
        _selectedOptionId = source.SelectedOptionId;
        OnPropertyChanged(null);
    }
}
