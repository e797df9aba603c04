/*
 * Backs an editor for the ports of the currently selected device node. Inputs and outputs are kept
 * in two observable lists. SetSelectedNode attaches to the node's PortsChanged event and rebuilds
 * both lists from the node. Every add, remove, label edit or type edit goes through PublishChange,
 * which builds a full PortDefinition list and raises Changed for a handler to apply. The
 * `_isApplying` flag is set while Changed runs, so PortsChanged raised by that handler does not
 * rebuild the lists being edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels
{
    /// <summary>
    /// Carries the node being edited and its complete new port list, inputs first and then outputs.
    /// </summary>
    public sealed record NodePortsEditResult(
        DeviceNodeViewModel Node,
        IReadOnlyList<PortDefinition> Ports);

    public sealed class NodePortsPropertiesViewModel : OverviewViewModel
    {
        private DeviceNodeViewModel? _targetNode;
        /// <summary>
        /// True only while Changed is being raised. It suppresses both nested publishes and
        /// refreshes caused by the node's own change notification.
        /// </summary>
        private bool _isApplying;
        private bool _isVisible;

        public event EventHandler<NodePortsEditResult>? Changed;

        public ObservableCollection<EditablePortViewModel> InputPorts { get; } = [];
        public ObservableCollection<EditablePortViewModel> OutputPorts { get; } = [];

        public bool IsVisible
        {
            get => _isVisible;
            private set => SetField(ref _isVisible, value);
        }

        public ICommand AddInputCommand { get; }
        public ICommand AddOutputCommand { get; }

        public NodePortsPropertiesViewModel()
        {
            AddInputCommand = CreateCommand(_ => AddPort(false));
            AddOutputCommand = CreateCommand(_ => AddPort(true));
        }

        public void SetSelectedNode(DeviceNodeViewModel? node)
        {
            // Re-selecting the same node keeps the current editable ports and avoids subscribing
            // to its event a second time.
            if (ReferenceEquals(_targetNode, node))
            {
                return;
            }

            if (_targetNode is not null)
            {
                // Unsubscribes from the previous node so that its later port changes no longer
                // rebuild this panel.
                _targetNode.PortsChanged -= OnTargetPortsChanged;
            }

            _targetNode = node;

            if (_targetNode is not null)
            {
                _targetNode.PortsChanged += OnTargetPortsChanged;
            }

            IsVisible = _targetNode is not null;
            // Runs after the subscription is in place, so the lists reflect the new node, or
            // become empty when the node is null.
            RefreshFromTarget();
        }

        private void RefreshFromTarget()
        {
            // Both lists are cleared even when there is no target, leaving the editor empty.
            // Clearing does not call PublishChange.
            InputPorts.Clear();
            OutputPorts.Clear();

            if (_targetNode is null)
            {
                return;
            }

            // Keeps the node's port order within each side, because PublishChange later derives
            // indices from list positions.
            foreach (var port in _targetNode.Ports)
            {
                var editablePort = CreateEditablePort(
                    port.Id,
                    port.Label,
                    port.CompatibleConnectionType,
                    port.IsOutput);

                if (port.IsOutput)
                {
                    OutputPorts.Add(editablePort);
                }
                else
                {
                    InputPorts.Add(editablePort);
                }
            }
        }

        private void AddPort(bool isOutput)
        {
            // The id becomes "out-custom-" or "in-custom-" followed by the GUID's 32 hex digits
            // without dashes, so added ports do not collide with existing ids. New ports start
            // with the default label and RCA.
            var port = CreateEditablePort(
                $"{(isOutput ? "out" : "in")}-custom-{Guid.NewGuid():N}",
                isOutput ? "OUT" : "IN",
                ConnectionType.RCA,
                isOutput);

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
            // Publishes only if the port was actually in its side's list, so removing it twice
            // reports once.
            if (port.IsOutput ? OutputPorts.Remove(port) : InputPorts.Remove(port))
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
            return new EditablePortViewModel(
                id,
                label,
                connectionType,
                isOutput,
                RemovePort,
                PublishChange);
        }

        private void PublishChange()
        {
            // With no node there is nothing to report. While a publish is running, nested calls
            // are dropped.
            if (_targetNode is null || _isApplying)
            {
                return;
            }

            // Each side is indexed from zero separately. For example, inputs A and B plus output C
            // give A at 0, B at 1 and C at 0.
            var ports = InputPorts
                .Select((port, index) => port.ToPortDefinition(index))
                .Concat(OutputPorts.Select((port, index) => port.ToPortDefinition(index)))
                .ToList();

            _isApplying = true;
            try
            {
                Changed?.Invoke(this, new NodePortsEditResult(_targetNode, ports));
            }
            finally
            {
                // Cleared in finally so that an exception thrown by a handler does not leave the
                // editor permanently muted.
                _isApplying = false;
            }
        }

        private void OnTargetPortsChanged(object? sender, EventArgs e)
        {
            // External port changes reload the editor, but changes caused by its own publish are
            // ignored.
            if (!_isApplying)
            {
                RefreshFromTarget();
            }
        }
    }
}
