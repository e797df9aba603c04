/*
 * Holds one breadcrumb entry with change notification. The Label and IsCurrent setters go through
 * SetField, which raises PropertyChanged only on a real change, and then also notify Name or
 * IsLast, which simply mirror them. NavigateCommand wraps the action passed to the constructor.
 */
using ValsaNia.Controls.General;
using ValsaNia.Utilities;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ValsaNia.Features.Settings.Controls;

public class BreadcrumbViewModel : INotifyPropertyChanged, IBreadcrumbItem
{
    private string _label;
    private bool _isCurrent;
    private bool _isFirst;

    public string Label
    {
        get => _label;
        set
        {
            // Name reads _label directly, so bindings on Name need their own notification, raised
            // only when SetField reports a change.
            if (SetField(ref _label, value)) 
            {
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string Name => _label;

    public ICommand NavigateCommand { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            if(SetField(ref _isCurrent, value))
                OnPropertyChanged(nameof(IsLast));
        }
    }

    /// <summary>
    /// IsLast is true exactly when IsCurrent is, which is why the IsCurrent setter notifies both.
    /// </summary>
    public bool IsLast => _isCurrent;

    public bool IsFirst
    {
        get { return _isFirst; }
        set { SetField(ref _isFirst, value); }
    }

    public BreadcrumbViewModel(string label, Action navigateAction)
    {
        _label = label;
        // The command parameter is ignored, and each execution calls navigateAction.
        NavigateCommand = new RelayCommand(_ => navigateAction());
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Setting a property to its current value, for example the same label string, returns
        // false and raises no events.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
