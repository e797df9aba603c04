/*
 * Holds a named group of sound control adjustments that all share one list of available controls.
 * It watches each adjustment's change notifications. When a change can affect the sound, it
 * refreshes Description and raises SoundChanged. The owner supplies the remove and duplicate
 * callbacks, so the group does not handle those actions itself. ValidationMessage reports the
 * group's first problem: no adjustments, then an adjustment's own error, then a control used
 * twice.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed class SoundControlComparisonGroupViewModel : ComparisonItemViewModel
{
    private readonly ObservableCollection<SoundControlTarget> _availableControls;

    public SoundControlComparisonGroupViewModel(string name, ObservableCollection<SoundControlTarget> availableControls,
        Action<SoundControlComparisonGroupViewModel> remove, Action<SoundControlComparisonGroupViewModel> duplicate)
        : base(name, name)
    {
        _availableControls = availableControls;
        Adjustments = [];
        AddControlCommand = CreateCommand(_ => AddControl());
        RemoveGroupCommand = CreateCommand(_ => remove(this));
        DuplicateGroupCommand = CreateCommand(_ => duplicate(this));
    }

    public ObservableCollection<SoundControlComparisonAdjustmentViewModel> Adjustments { get; }
    public event Action? SoundChanged;
    public ICommand AddControlCommand { get; }
    public ICommand RemoveGroupCommand { get; }
    public ICommand DuplicateGroupCommand { get; }

    public bool HasAdjustments => Adjustments.Count > 0;
    public bool HasNoAdjustments => !HasAdjustments;
    public override string Description => string.Join(" · ", Adjustments.Select(adjustment => adjustment.Description));

    public string ValidationMessage
    {
        get
        {
            if (HasNoAdjustments)
                return "Add at least one sound control to this group.";
            // Returns the first non-empty message in adjustment order, so only one error is shown
            // at a time.
            var adjustmentError = Adjustments.Select(adjustment => adjustment.ValidationMessage).FirstOrDefault(message => message.Length > 0);
            if (adjustmentError is not null)
                return adjustmentError;
            // This point is reached only when every adjustment is valid, and each valid one has a
            // SelectedControl, so the null-forgiving key access holds.
            return Adjustments.GroupBy(adjustment => adjustment.SelectedControl!.Key).Any(group => group.Count() > 1)
                ? "Use each sound control only once in a group."
                : string.Empty;
        }
    }

    public SoundControlComparisonAdjustmentViewModel AddControl()
    {
        var adjustment = new SoundControlComparisonAdjustmentViewModel(_availableControls, RemoveControl)
        {
            SelectedControl = _availableControls.FirstOrDefault(control => Adjustments.All(existing => existing.SelectedControl?.Key != control.Key))
        };
        // Subscribing before the adjustment is added means later edits reach the group.
        // RemoveControl unsubscribes so a removed adjustment stops reporting.
        adjustment.PropertyChanged += OnAdjustmentChanged;
        Adjustments.Add(adjustment);
        OnPropertyChanged(nameof(HasAdjustments));
        OnPropertyChanged(nameof(HasNoAdjustments));
        NotifySoundChanged();
        return adjustment;
    }

    private void RemoveControl(SoundControlComparisonAdjustmentViewModel adjustment)
    {
        adjustment.PropertyChanged -= OnAdjustmentChanged;
        Adjustments.Remove(adjustment);
        OnPropertyChanged(nameof(HasAdjustments));
        OnPropertyChanged(nameof(HasNoAdjustments));
        NotifySoundChanged();
    }

    private void NotifySoundChanged()
    {
        OnPropertyChanged(nameof(Description));
        SoundChanged?.Invoke();
    }

    private void OnAdjustmentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null or empty property name means all properties changed. This comes from the
        // adjustment's selection, refresh, restore and copy paths. IsOn edits arrive as ValueText
        // changes.
        if (string.IsNullOrEmpty(args.PropertyName) ||
            args.PropertyName == nameof(SoundControlComparisonAdjustmentViewModel.ValueText) ||
            args.PropertyName == nameof(SoundControlComparisonAdjustmentViewModel.SelectedControl) ||
            args.PropertyName == nameof(SoundControlComparisonAdjustmentViewModel.SelectedOptionId))
        {
            NotifySoundChanged();
        }
    }
}
