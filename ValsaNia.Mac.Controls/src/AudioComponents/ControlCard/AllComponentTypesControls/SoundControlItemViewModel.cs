/*
 * Wraps one device sound control for editing and keeps a local value or selection that can differ
 * from the device's last reported state. Edits through Value, IsOn or SelectedOptionId are
 * validated, bump EditVersion, mark a pending edit, notify all bindings and call the callback
 * supplied by the owner. Update swaps in a fresh snapshot and keeps the pending edit only while
 * the control's shape is unchanged.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Mac.Controls.General;
using ValsaNia.Presentation.General;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

/// <summary>One adjustable control on a device: a range, a list
/// of alternatives or an on/off switch.</summary>
public sealed class SoundControlItemViewModel : BaseViewModel
{
    internal SoundControlItemViewModel(SoundControl control, Action<SoundControlItemViewModel> valueChanged)
    {
        _control = control;
        _value = control.Value;
        _selectedOptionId = control.SelectedOptionId;
        _valueChanged = valueChanged;
    }

    private SoundControl _control;
    private double _value;
    private string? _selectedOptionId;
    private bool _canEdit = true;
    private readonly Action<SoundControlItemViewModel> _valueChanged;

    #region Presentation

    public string Id => _control.Id;
    public string Name => _control.Name;

    public bool IsRange => _control.Kind == SoundControlKind.Range;
    public bool IsChoice => _control.Kind == SoundControlKind.Choice;

    /// <summary>
    /// A control with no options reports an empty list instead of null.
    /// </summary>
    public IReadOnlyList<SoundControlOption> Options => _control.Options ?? Array.Empty<SoundControlOption>();

    public IReadOnlyList<RotaryChoiceOption> SelectorOptions
        => [.. Options.Select(option => new RotaryChoiceOption(option.Id, option.Name))];

    public string? SelectedOptionId
    {
        get => _selectedOptionId;
        set
        {
            // Rejected when editing is off, the control is not a choice, or the value matches no
            // option id or more than one; an unchanged value makes SetField return false, so no
            // callback fires.
            if (!IsEnabled || !IsChoice || Options.Count(o => o.Id == value) != 1 || !SetField(ref _selectedOptionId, value))
                return;
            EditVersion++;
            HasPendingEdit = true;
            NotifyStateChanged();
            _valueChanged(this);
        }
    }

    public bool IsToggle => _control.Kind == SoundControlKind.Toggle;
    public double Minimum => _control.Minimum;
    public double Maximum => _control.Maximum;
    public double Step => _control.Step;
    public string MinimumLabel => Format(Minimum);
    public string MaximumLabel => Format(Maximum);

    /// <summary>
    /// A choice falls back to the raw id, then to "Unavailable" when there is no selection.
    /// </summary>
    public string ValueLabel => IsChoice
        ? (Options.FirstOrDefault(o => o.Id == SelectedOptionId)?.Name ?? SelectedOptionId ?? "Unavailable")
        : IsToggle
            ? (IsOn ? "On" : "Off")
            : Format(Value);

    public string Label => Name + ": " + ValueLabel;
    public bool IsEnabled => _canEdit && _control.IsEnabled;

    /// <summary>
    /// Numeric values count as dirty only beyond a 0.000001 difference.
    /// </summary>
    public bool IsDirty => IsChoice ? SelectedOptionId != _control.SelectedOptionId : Math.Abs(Value - _control.Value) > 0.000001;

    public string AvailabilityText => _control.IsEnabled ? "" : "Disabled in the device's current settings";

    internal long EditVersion { get; private set; }
    internal bool HasPendingEdit { get; private set; }
    #endregion

    public double Value
    {
        get => _value;
        set
        {
            if (!IsEnabled || !double.IsFinite(value))
                return;

            // Snaps to the step grid counted from Minimum and then clamps: with Minimum 0, Step
            // 0.5 and Maximum 10, 3.3 gives 6.6 steps, rounded to 7, so 3.5; 12 is clamped to 10.
            var rounded = Minimum + (Math.Round((value - Minimum) / Step) * Step);
            if (!SetField(ref _value, Math.Clamp(rounded, Minimum, Maximum)))
                return;

            EditVersion++;
            HasPendingEdit = true;
            NotifyStateChanged();
            _valueChanged(this);
        }
    }

    public bool IsOn
    {
        // On only at exactly 1; setting goes through Value, so the rounding and the clamp still
        // apply.
        get => Value == 1;
        set => Value = value ? 1 : 0;
    }

    internal void Update(SoundControl control, bool discardEdit = false)
    {
        // A pending edit survives only if the new snapshot is enabled, has the same kind, range
        // and step and, for a choice, still offers the selected id.
        var keepPendingEdit = HasPendingEdit
            && !discardEdit
            && control.IsEnabled
            && control.Kind == _control.Kind
            && control.Minimum == Minimum
            && control.Maximum == Maximum
            && control.Step == Step
            && (!IsChoice || (control.Options?.Any(o => o.Id == _selectedOptionId) == true));

        _control = control;
        if (!keepPendingEdit)
        {
            _value = control.Value;
            _selectedOptionId = control.SelectedOptionId;
            HasPendingEdit = false;
        }
        NotifyStateChanged();
    }

    internal void SetCanEdit(bool canEdit)
    {
        _canEdit = canEdit;
        NotifyStateChanged();
    }

    /// <summary>
    /// Shows at most two decimals in the current culture, so 3.456 with unit dB gives "3.46 dB";
    /// TrimEnd drops the trailing space when the unit is empty.
    /// </summary>
    string Format(double value) => (value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " " + _control.Unit).TrimEnd();
    /// <summary>
    /// Passes no property name, so every derived label refreshes at once.
    /// </summary>
    void NotifyStateChanged() => OnPropertyChanged(null);
}
