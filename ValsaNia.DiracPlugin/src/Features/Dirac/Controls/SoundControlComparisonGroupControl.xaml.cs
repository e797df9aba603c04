using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public partial class SoundControlComparisonGroupControl
{
    public SoundControlComparisonGroupControl()
    {
        InitializeComponent();
    }
}

#if DIRAC_WPF_VIEW_MODELS // older copies of ValsaNia.DiracPlugin/Core's SoundControlTarget and SoundControlComparisonGroupViewModel (built)
/// <summary>
/// One control on one component; Key identifies it by component id, component type and control id.
/// </summary>
public sealed record SoundControlTarget(
    IAudioComponent Component,
    AudioComponentType ComponentType,
    SoundControl Control)
{
    public string Key => $"{Component.Id}:{ComponentType}:{Control.Id}";

    public string DisplayName =>
        $"{Control.Name} · {Component.Brand} {Component.Model} ({(ComponentType == AudioComponentType.Amplifier ? "Amplifier" : "Music player")})";
}

/// <summary>
/// A named set of adjustments that is applied together as one option in a comparison.
/// </summary>
public sealed class SoundControlComparisonGroupViewModel : ComparisonItemViewModel
{
    private readonly ObservableCollection<SoundControlTarget> _availableControls;

    public SoundControlComparisonGroupViewModel(ObservableCollection<SoundControlTarget> availableControls,
        Action<SoundControlComparisonGroupViewModel> remove,
        Action<SoundControlComparisonGroupViewModel> duplicate)
    {
        _availableControls = availableControls;
        // Adding is only possible while there is at least one control to choose.
        AddControlCommand = new RelayCommand(_ => AddControl(), _ => _availableControls.Count > 0);
        RemoveGroupCommand = new RelayCommand(_ => remove(this));
        DuplicateGroupCommand = new RelayCommand(_ => duplicate(this));
    }

    public ObservableCollection<SoundControlComparisonAdjustmentViewModel> Adjustments { get; } = [];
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
            if (HasNoAdjustments) return "Add at least one sound control to this group.";
            foreach (var adjustment in Adjustments)
                if (adjustment.ValidationMessage.Length > 0) return adjustment.ValidationMessage;
            // Every adjustment has passed validation by this point, so SelectedControl is
            // non-null.
            var duplicates = Adjustments.GroupBy(adjustment => adjustment.SelectedControl!.Key).Any(group => group.Count() > 1);
            return duplicates ? "Use each sound control only once in a group." : "";
        }
    }

    public event Action? SoundChanged;

    public SoundControlComparisonAdjustmentViewModel AddControl()
    {
        var adjustment = new SoundControlComparisonAdjustmentViewModel(_availableControls, RemoveControl)
        {
            SelectedControl = _availableControls
                .FirstOrDefault(control => Adjustments.All(existing => existing.SelectedControl?.Key != control.Key))
        };
        adjustment.PropertyChanged += OnAdjustmentChanged;
        Adjustments.Add(adjustment);
        OnPropertyChanged(nameof(HasAdjustments));
        OnPropertyChanged(nameof(HasNoAdjustments));
        NotifySoundChanged();
        return adjustment;
    }

    private void RemoveControl(SoundControlComparisonAdjustmentViewModel adjustment)
    {
        // Unhooking here keeps the group from listening to rows it no longer holds.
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

    private void OnAdjustmentChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null or empty name means all properties changed, so that also counts as a sound
        // change.
        if (!string.IsNullOrEmpty(args.PropertyName) &&
            args.PropertyName is not "ValueText" and not "SelectedControl" and not "SelectedOptionId")
            return;
        NotifySoundChanged();
    }
}
#endif
