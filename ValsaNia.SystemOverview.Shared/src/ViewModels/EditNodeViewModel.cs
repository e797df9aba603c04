using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// The edited node and the custom type that replaces its type.
/// </summary>
public sealed record NodeEditResult(DeviceNodeViewModel Node, CustomNodeType NewNodeType);

/// <summary>
/// One entry of a connection-type picker.
/// </summary>
public sealed record ConnectionTypeOption(ConnectionType Value, string DisplayName);

/// <summary>
/// One icon a user can pick for a manual node.
/// </summary>
public sealed class NodeIconOptionViewModel : OverviewViewModel
{
    private bool _isSelected;

    internal NodeIconOptionViewModel(string name, string pathData, Action<NodeIconOptionViewModel> select)
    {
        Name = name;
        PathData = pathData;
        // The option passes itself to the shared callback. Clearing IsSelected on the other
        // options is left to that callback.
        SelectCommand = CreateCommand(_ => select(this));
    }

    public string Name { get; }
    public string PathData { get; }
    public ICommand SelectCommand { get; }
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    internal static ObservableCollection<NodeIconOptionViewModel> CreateAll(Action<NodeIconOptionViewModel> select) =>
        new(NodeIconCatalog.Icons.Select(icon => new NodeIconOptionViewModel(icon.Name, icon.PathData, select)));
}

/// <summary>
/// The "Edit component" dialog for a manual node: name, icon and ports, applied together on confirm.
/// </summary>
public sealed class EditNodeViewModel : OverviewViewModel
{
    private DeviceNodeViewModel? _node;
    private bool _isOpen;
    private string _displayName = string.Empty;
    private string _iconPathData = string.Empty;

    public EditNodeViewModel()
    {
        IconOptions = NodeIconOptionViewModel.CreateAll(SelectIcon);
        AddInputPortCommand = CreateCommand(_ => InputPorts.Add(NewPort(false)));
        AddOutputPortCommand = CreateCommand(_ => OutputPorts.Add(NewPort(true)));
        CancelCommand = CreateCommand(_ => Close());
        // Confirm reads _node without a null check, so this guard must keep requiring an open
        // node. A name made only of spaces also disables it.
        ConfirmCommand = CreateCommand(_ => Confirm(), _ => _node is not null && !string.IsNullOrWhiteSpace(DisplayName));
    }

    public event EventHandler<NodeEditResult>? Confirmed;

    public bool IsOpen { get => _isOpen; private set => SetField(ref _isOpen, value); }
    public string DisplayName { get => _displayName; set => SetField(ref _displayName, value); }
    public ObservableCollection<NodeIconOptionViewModel> IconOptions { get; }
    public ObservableCollection<EditablePortViewModel> InputPorts { get; } = [];
    public ObservableCollection<EditablePortViewModel> OutputPorts { get; } = [];
    public ICommand AddInputPortCommand { get; }
    public ICommand AddOutputPortCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ConfirmCommand { get; }

    public void Open(DeviceNodeViewModel node)
    {
        _node = node;
        DisplayName = node.DeviceName;
        _iconPathData = node.IconPathData;
        // An icon that matches no catalog entry leaves every option unselected. _iconPathData
        // still holds it, so confirming without a pick keeps the node's icon.
        foreach (var option in IconOptions) option.IsSelected = option.PathData == _iconPathData;
        InputPorts.Clear();
        OutputPorts.Clear();
        foreach (var port in node.Ports)
            (port.IsOutput ? OutputPorts : InputPorts).Add(new EditablePortViewModel(port.Id, port.Label, port.CompatibleConnectionType, port.IsOutput, RemovePort, () => { }));
        IsOpen = true;
    }

    private void SelectIcon(NodeIconOptionViewModel selected)
    {
        _iconPathData = selected.PathData;
        foreach (var option in IconOptions) option.IsSelected = ReferenceEquals(option, selected);
    }

    /// <summary>
    /// A new port's id is a prefix plus a GUID without hyphens, for example "in-custom-" followed
    /// by 32 hex digits, so each added port gets a distinct id. New ports start as RCA with the
    /// label IN or OUT.
    /// </summary>
    private EditablePortViewModel NewPort(bool isOutput) =>
        new($"{(isOutput ? "out" : "in")}-custom-{Guid.NewGuid():N}", isOutput ? "OUT" : "IN", ConnectionType.RCA, isOutput, RemovePort, () => { });

    private void RemovePort(EditablePortViewModel port) => (port.IsOutput ? OutputPorts : InputPorts).Remove(port);

    private void Confirm()
    {
        var node = _node!;
        var newType = new CustomNodeType
        {
            UserDisplayName = DisplayName.Trim(),
            UserDescription = node.NodeType?.Description ?? string.Empty,
            UserIconPathData = _iconPathData,
            UserPorts = InputPorts.Concat(OutputPorts).Select(port => port.ToCustomPort()).ToList()
        };
        // The node was taken into a local because Close clears _node. Listeners of Confirmed run
        // with the dialog already shut.
        Close();
        Confirmed?.Invoke(this, new NodeEditResult(node, newType));
    }

    private void Close()
    {
        _node = null;
        IsOpen = false;
    }
}

/// <summary>
/// Side-panel editor for the name and icon of the one selected manual node; each edit is applied at once.
/// </summary>
public sealed class ManualNodePropertiesViewModel : OverviewViewModel
{
    private DeviceNodeViewModel? _node;
    private bool _isVisible;
    private string _displayName = string.Empty;

    public ManualNodePropertiesViewModel()
    {
        // Picking an icon publishes at once, together with the name currently in the field.
        IconOptions = NodeIconOptionViewModel.CreateAll(option => Publish(DisplayName, option.PathData));
    }

    public event EventHandler<NodeEditResult>? Changed;

    public bool IsVisible { get => _isVisible; private set => SetField(ref _isVisible, value); }
    public ObservableCollection<NodeIconOptionViewModel> IconOptions { get; }

    /// <summary>
    /// A blank name is kept in the field but not applied to the node.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (SetField(ref _displayName, value) && _node is not null && !string.IsNullOrWhiteSpace(value))
                Publish(value, _node.IconPathData);
        }
    }

    public void SetSelectedNode(DeviceNodeViewModel? node)
    {
        // _node is cleared while the name is loaded, so filling the field does not publish an edit
        // to the old or the new node.
        _node = null;
        DisplayName = node?.DeviceName ?? string.Empty;
        _node = node;
        IsVisible = node is not null;
        foreach (var option in IconOptions) option.IsSelected = node is not null && option.PathData == node.IconPathData;
    }

    private void Publish(string displayName, string iconPathData)
    {
        if (_node is null) return;
        // The new type starts from the node's current type when it has one, otherwise from a blank
        // one. Only the name and icon are overwritten.
        var newType = _node.NodeType is { } type ? CustomNodeType.FromTemplate(type) : new CustomNodeType();
        newType.UserDisplayName = displayName.Trim();
        newType.UserIconPathData = iconPathData;
        foreach (var option in IconOptions) option.IsSelected = option.PathData == iconPathData;
        // For a name edit, the icon passed in is the node's current one, so the icon is kept.
        Changed?.Invoke(this, new NodeEditResult(_node, newType));
    }
}
