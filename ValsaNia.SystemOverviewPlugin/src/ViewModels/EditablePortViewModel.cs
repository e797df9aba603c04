/*
 * Wraps one port as an editable row: the label and connection type are bindable, and each real
 * change to either calls the owner's change callback so the owner can rebuild and publish the port
 * list. All instances share a single static list of connection choices. Removal is handed back to
 * the owner through the remove callback. The two conversion methods turn the current edits into
 * model objects and normalise blank labels along the way.
 */
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using System.Windows.Input;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// Editable representation of a <see cref="PortDefinition"/> used by the node properties panel.
/// </summary>
public sealed class EditablePortViewModel : BaseViewModel
{
    private readonly Action _changed;
    private string _label;
    private ConnectionTypeOption _selectedConnectionType;

    public string Id { get; }

    public bool IsOutput { get; }

    public IReadOnlyList<ConnectionTypeOption> AvailableConnectionTypes { get; } = AllConnectionTypes;

    public ICommand RemoveCommand { get; }

    public string Label
    {
        get => _label;
        set
        {
            // The callback runs only when SetField reports an actual change, so assigning the same
            // label again publishes nothing.
            if (SetField(ref _label, value))
            {
                _changed();
            }
        }
    }

    public ConnectionTypeOption SelectedConnectionType
    {
        get => _selectedConnectionType;
        set
        {
            if (SetField(ref _selectedConnectionType, value))
            {
                _changed();
            }
        }
    }

    private static readonly ConnectionTypeOption[] AllConnectionTypes =
    {
        new(ConnectionType.RCA, ConnectionType.RCA.GetDisplayName()),
        new(ConnectionType.Speaker, ConnectionType.Speaker.GetDisplayName()),
        new(ConnectionType.Optical, ConnectionType.Optical.GetDisplayName()),
        new(ConnectionType.USB, ConnectionType.USB.GetDisplayName()),
        new(ConnectionType.Network, ConnectionType.Network.GetDisplayName()),
        new(ConnectionType.HDMI, ConnectionType.HDMI.GetDisplayName()),
        new(ConnectionType.Wireless, ConnectionType.Wireless.GetDisplayName())
    };

    internal EditablePortViewModel(
        string id,
        string label,
        ConnectionType connectionType,
        bool isOutput,
        Action<EditablePortViewModel> remove,
        Action changed)
    {
        Id = id;
        _label = label;
        IsOutput = isOutput;
        _changed = changed;
        // A connection type that is not in the list falls back to the first entry, RCA, so a
        // selection is always set.
        _selectedConnectionType = AllConnectionTypes.FirstOrDefault(option => option.Value == connectionType) ?? AllConnectionTypes[0];
        // The command removes nothing itself; it passes this instance to the owner's callback,
        // which decides what to do with it.
        RemoveCommand = new RelayCommand(_ => remove(this));
    }

    public PortDefinition ToPortDefinition(int portIndex)
    {
        // Blank or whitespace-only labels become OUT or IN depending on direction, and other
        // labels are trimmed, so "  Sub " yields "Sub". Outputs are placed on the right side and
        // inputs on the left, at the index the caller passes.
        return new PortDefinition(
            Id,
            string.IsNullOrWhiteSpace(Label) ? (IsOutput ? "OUT" : "IN") : Label.Trim(),
            IsOutput ? PortSide.Right : PortSide.Left,
            IsOutput,
            SelectedConnectionType.Value,
            portIndex);
    }

    public CustomPort ToCustomPort()
    {
        return new CustomPort
        {
            Id = Id,
            Label = string.IsNullOrWhiteSpace(Label) ? (IsOutput ? "OUT" : "IN") : Label.Trim(),
            IsOutput = IsOutput,
            ConnectionType = SelectedConnectionType.Value
        };
    }
}
