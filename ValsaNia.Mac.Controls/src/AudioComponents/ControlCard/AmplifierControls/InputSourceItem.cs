using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

/// <summary>
///     Represents an input source item in the list
/// </summary>
public class InputSourceItem : INotifyPropertyChanged
{
    /// <summary>
    /// Selection and pending states are separate flags, so the same item can be selected and
    /// waiting for a switch to be confirmed.
    /// </summary>
    private bool _isSelected;
    private bool _isPending;
    private ICommand? _selectCommand;

    /// <summary>
    ///     Gets or sets the source identifier (used when selecting the source)
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    ///     Gets or sets the display name/text
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    ///     Gets or sets whether this source is currently selected
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises PropertyChanged only when the value actually changes, which avoids redundant
            // UI updates when the same state is reassigned.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    ///     Gets or sets whether this source is pending switch (waiting for confirmation)
    /// </summary>
    public bool IsPending
    {
        get => _isPending;
        set
        {
            if (_isPending != value)
            {
                _isPending = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    ///     Gets or sets the command to execute when this source is clicked
    /// </summary>
    public ICommand? SelectCommand
    {
        get => _selectCommand;
        set
        {
            if (_selectCommand != value)
            {
                _selectCommand = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? ShakeRequested;

    /// <summary>
    /// A one-off visual cue with no state change behind it; nothing is raised if no view has
    /// subscribed.
    /// </summary>
    public void RequestShake()
    {
        ShakeRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// CallerMemberName fills in the name of the calling property, so the setters pass no argument.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
