/*
 * Wraps one SoundControl snapshot for binding and keeps the user's value and option apart from it.
 * Setters validate input, bump EditVersion, mark a pending edit, refresh every binding and call
 * the owner's callback. Update adopts newer snapshots, and SetCanEdit gates editing.
 */
using ValsaNia.Presentation.General;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Controls.General;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

public sealed class SoundControlItemViewModel : BaseViewModel
{
	private SoundControl _control;
	private double _value;
	private string? _selectedOptionId;
	private readonly System.Action<SoundControlItemViewModel> _valueChanged;
	private bool _canEdit = true;

	internal SoundControlItemViewModel(SoundControl control, System.Action<SoundControlItemViewModel> valueChanged)
	{
		_control = control;
		_value = control.Value;
		_selectedOptionId = control.SelectedOptionId;
		_valueChanged = valueChanged;
	}

	public string Id => _control.Id;
	public string Name => _control.Name;
	public bool IsRange => _control.Kind == SoundControlKind.Range;
	public bool IsChoice => _control.Kind == SoundControlKind.Choice;
	public IReadOnlyList<SoundControlOption> Options => _control.Options ?? [];
	public IReadOnlyList<RotaryChoiceOption> SelectorOptions => Options.Select(option => new RotaryChoiceOption(option.Id, option.Name)).ToArray();
	public string? SelectedOptionId
	{
		get => _selectedOptionId;
		set
		{
			// Rejects the choice when editing is off, the control is not a choice, the id matches
			// zero or several options, or SetField returns false.
			if (!IsEnabled || !IsChoice || Options.Count(o => o.Id == value) != 1 || !SetField(ref _selectedOptionId, value))
			{
				return;
			}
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
	public string ValueLabel => IsChoice ? Options.FirstOrDefault(o => o.Id == SelectedOptionId)?.Name ?? SelectedOptionId ?? "Unavailable" : IsToggle ? (IsOn ? "On" : "Off") : Format(Value);
	public string Label => Name + ": " + ValueLabel;
	public bool IsEnabled => _canEdit && _control.IsEnabled;
	/// <summary>
	/// Choices compare option ids, while range and toggle values allow a 0.000001 tolerance against
	/// the snapshot.
	/// </summary>
	public bool IsDirty => IsChoice ? SelectedOptionId != _control.SelectedOptionId : System.Math.Abs(Value - _control.Value) > 0.000001;
	public string AvailabilityText => _control.IsEnabled ? "" : "Disabled in the device's current settings";
	internal long EditVersion { get; private set; }
	internal bool HasPendingEdit { get; private set; }
	public double Value
	{
		get => _value;
		set
		{
			if (!IsEnabled || !double.IsFinite(value))
			{
				return;
			}
			// Snaps to the step grid from Minimum, then clamps: with Minimum 0 and Step 0.5, input
			// 1.3 gives 2.6 steps, rounded to 3, so 1.5.
			var stepped = Minimum + System.Math.Round((value - Minimum) / Step) * Step;
			if (SetField(ref _value, System.Math.Clamp(stepped, Minimum, Maximum)))
			{
				EditVersion++;
				HasPendingEdit = true;
				NotifyStateChanged();
				_valueChanged(this);
			}
		}
	}
	public bool IsOn
	{
		get => Value == 1;
		set => Value = value ? 1 : 0;
	}

	internal void Update(SoundControl control, bool discardEdit = false)
	{
		// A pending edit survives only if the new snapshot keeps the kind and range and, for
		// choices, still offers the selected id; otherwise snapshot values replace it.
		var preserveEdit = HasPendingEdit
			&& !discardEdit
			&& control.IsEnabled
			&& control.Kind == _control.Kind
			&& control.Minimum == Minimum
			&& control.Maximum == Maximum
			&& control.Step == Step
			&& (!IsChoice || (control.Options?.Any(o => o.Id == _selectedOptionId) ?? false));
		_control = control;
		if (!preserveEdit)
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
	/// Up to two decimals in the current culture, so 3.456 with unit dB gives "3.46 dB"; TrimEnd
	/// drops the space when the unit is empty.
	/// </summary>
	private string Format(double value) => (value.ToString("0.##", CultureInfo.CurrentCulture) + " " + _control.Unit).TrimEnd();

	/// <summary>
	/// A null property name tells WPF bindings that all properties changed, so every derived label
	/// refreshes.
	/// </summary>
	private void NotifyStateChanged() => OnPropertyChanged(null);
}
