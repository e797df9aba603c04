using ValsaNia.Controls.Commands;
using System.Windows.Input;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>View-model for the add-room summoner. The user provides a name and confirms to create a top-level room.</summary>
public sealed class AddRoomViewModel : Controls.BaseViewModel
{
    private bool _isOpen;
    private string _name = string.Empty;

    /// <summary>Fired with the name after the user confirms creation.</summary>
    public event EventHandler<string>? Confirmed;

    /// <summary>Gets or sets whether the dialog is currently shown.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }

    /// <summary>Gets or sets the room name. Must be non-empty (after trim) to confirm.</summary>
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    /// <summary>Creates the room and closes the dialog. Disabled while <see cref="Name"/> is empty/whitespace.</summary>
    public ICommand ConfirmCommand { get; }

    /// <summary>Closes the dialog without creating a room.</summary>
    public ICommand CancelCommand { get; }

    /// <summary>Initializes the view-model and its commands.</summary>
    public AddRoomViewModel()
    {
        ConfirmCommand = new RelayCommand(
            _ => Confirm(),
            _ => !string.IsNullOrWhiteSpace(Name));
        CancelCommand = new RelayCommand(_ => Cancel());
    }

    /// <summary>Resets the name field and opens the dialog.</summary>
    public void Open()
    {
        // Cleared before opening so a name from the last session never shows up again.
        Name   = string.Empty;
        IsOpen = true;
    }

    private void Confirm()
    {
        // Listeners get the trimmed name; "  Den " arrives as "Den", while the Name property
        // itself stays untrimmed.
        var name = Name.Trim();
        // Closed before raising Confirmed so a handler that reopens the dialog is not overridden.
        IsOpen = false;
        Confirmed?.Invoke(this, name);
    }

    private void Cancel() => IsOpen = false;
}
