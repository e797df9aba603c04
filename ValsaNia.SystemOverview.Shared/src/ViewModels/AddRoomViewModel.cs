/*
 * Holds the state of the add-room dialog. Open clears the name and shows the dialog. Confirm trims
 * the name, closes the dialog and raises Confirmed with that name.
 */
using System.Windows.Input;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public sealed class AddRoomViewModel : OverviewViewModel
{
    public AddRoomViewModel()
    {
        // Confirm is enabled only while Name contains a character that is not whitespace, so an
        // empty room name is never raised.
        ConfirmCommand = CreateCommand(_ => Confirm(), _ => !string.IsNullOrWhiteSpace(Name));
        CancelCommand = CreateCommand(_ => Cancel());
    }

    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }
    private bool _isOpen;

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }
    private string _name = string.Empty;

    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler<string>? Confirmed;

    public void Open()
    {
        Name = string.Empty;
        IsOpen = true;
    }

    private void Confirm()
    {
        string trimmed = Name.Trim();
        // The dialog closes before Confirmed is raised, so a handler sees IsOpen already false.
        IsOpen = false;
        Confirmed?.Invoke(this, trimmed);
    }

    private void Cancel()
    {
        IsOpen = false;
    }
}
