/*
 * Mirrors the selected node's ports as two editable lists, inputs and outputs, and reports every
 * edit as a complete rebuilt port list through the Changed event, leaving it to handlers to apply
 * that list to the node. SetSelectedNode moves the PortsChanged subscription to the new node and
 * rebuilds the lists. Adding, removing, relabelling or retyping a port all end in PublishChange.
 * The _isApplying flag is set while Changed handlers run, so a PortsChanged raised by the node
 * during that time does not rebuild the lists, and a nested publish is dropped.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// Result of editing the ports for the selected node.
/// </summary>
public sealed record NodePortsEditResult(DeviceNodeViewModel Node, IReadOnlyList<PortDefinition> Ports);

/// <summary>
/// Properties editor for the ports of the selected <see cref="DeviceNodeViewModel"/>.
/// </summary>
public sealed class NodePortsPropertiesViewModel : BaseViewModel
{
    private DeviceNodeViewModel? _targetNode;
    private bool _isApplying;
    private bool _isVisible;

    public ObservableCollection<EditablePortViewModel> InputPorts { get; } = new();

    public ObservableCollection<EditablePortViewModel> OutputPorts { get; } = new();

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetField(ref _isVisible, value);
    }

    public ICommand AddInputCommand { get; }

    public ICommand AddOutputCommand { get; }

    public event EventHandler<NodePortsEditResult>? Changed;

    public NodePortsPropertiesViewModel()
    {
        AddInputCommand = new RelayCommand(_ => AddPort(isOutput: false));
        AddOutputCommand = new RelayCommand(_ => AddPort(isOutput: true));
    }

    public void SetSelectedNode(DeviceNodeViewModel? node)
    {
        // Reselecting the same node does nothing, so the handler is not attached twice and the
        // lists are not rebuilt.
        if (ReferenceEquals(_targetNode, node))
        {
            return;
        }

        if (_targetNode is not null)
        {
            _targetNode.PortsChanged -= OnTargetPortsChanged;
        }

        _targetNode = node;

        if (_targetNode is not null)
        {
            _targetNode.PortsChanged += OnTargetPortsChanged;
        }

        IsVisible = _targetNode is not null;
        // With no node, the refresh leaves both lists empty while the panel is hidden.
        RefreshFromTarget();
    }

    private void RefreshFromTarget()
    {
        InputPorts.Clear();
        OutputPorts.Clear();

        if (_targetNode is null)
        {
            return;
        }

        foreach (var port in _targetNode.Ports)
        {
            var editable = CreateEditablePort(port.Id, port.Label, port.CompatibleConnectionType, port.IsOutput);
            if (port.IsOutput)
            {
                OutputPorts.Add(editable);
            }
            else
            {
                InputPorts.Add(editable);
            }
        }
    }

    private void AddPort(bool isOutput)
    {
        var baseId = isOutput ? "out" : "in";
        // The N format gives 32 hex digits without hyphens, so an output gets an id of out-custom-
        // followed by those digits, different for each added port.
        var customId = $"{baseId}-custom-{Guid.NewGuid():N}";
        var port = CreateEditablePort(customId, isOutput ? "OUT" : "IN", ConnectionType.RCA, isOutput);

        if (isOutput)
        {
            OutputPorts.Add(port);
        }
        else
        {
            InputPorts.Add(port);
        }

        PublishChange();
    }

    private void RemovePort(EditablePortViewModel port)
    {
        // Only the list matching the port's direction is searched, and nothing is published if the
        // port was already gone.
        var removed = port.IsOutput ? OutputPorts.Remove(port) : InputPorts.Remove(port);
        if (removed)
        {
            PublishChange();
        }
    }

    private EditablePortViewModel CreateEditablePort(
        string id,
        string label,
        ConnectionType connectionType,
        bool isOutput)
    {
        return new EditablePortViewModel(id, label, connectionType, isOutput, RemovePort, PublishChange);
    }

    private void PublishChange()
    {
        if (_targetNode is null || _isApplying)
        {
            return;
        }

        // Indexes restart for each direction and inputs come first, so two inputs and one output
        // give indexes 0, 1 and 0.
        var ports = InputPorts
            .Select((port, index) => port.ToPortDefinition(index))
            .Concat(OutputPorts.Select((port, index) => port.ToPortDefinition(index)))
            .ToList();

        // The finally block clears the flag even when a handler throws, so later edits are not
        // silently dropped.
        _isApplying = true;
        try
        {
            Changed?.Invoke(this, new NodePortsEditResult(_targetNode, ports));
        }
        finally
        {
            _isApplying = false;
        }
    }

    private void OnTargetPortsChanged(object? sender, EventArgs e)
    {
        // A PortsChanged raised while this view-model's Changed handlers are running is ignored,
        // so the lists being edited are not cleared and recreated in the middle of the edit.
        if (_isApplying)
        {
            return;
        }

        RefreshFromTarget();
    }
}
