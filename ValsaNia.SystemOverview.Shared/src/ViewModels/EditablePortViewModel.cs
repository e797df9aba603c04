/*
 * Wraps one port of a node so its label and connection type can be edited, and converts the edited
 * state back into model objects. It is built with two callbacks: `changed` runs after an actual
 * label or type change, and `remove` is invoked by RemoveCommand with this instance. The owner
 * uses these callbacks to rebuild and publish the node's port list. ToPortDefinition and
 * ToCustomPort apply the same label normalisation, so both outputs agree on the stored text.
 */
using System.Collections.Generic;
using System.Linq;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels
{
    public sealed class EditablePortViewModel : OverviewViewModel
    {
        /// <summary>
        /// One static list shared by every instance and returned as AvailableConnectionTypes. The
        /// selected option is always one of these objects.
        /// </summary>
        private static readonly ConnectionTypeOption[] AllConnectionTypes =
        [
            new(ConnectionType.RCA, ConnectionType.RCA.GetDisplayName()),
            new(ConnectionType.Speaker, ConnectionType.Speaker.GetDisplayName()),
            new(ConnectionType.Optical, ConnectionType.Optical.GetDisplayName()),
            new(ConnectionType.USB, ConnectionType.USB.GetDisplayName()),
            new(ConnectionType.Network, ConnectionType.Network.GetDisplayName()),
            new(ConnectionType.HDMI, ConnectionType.HDMI.GetDisplayName()),
            new(ConnectionType.Wireless, ConnectionType.Wireless.GetDisplayName())
        ];
        /// <summary>
        /// Runs after Label or SelectedConnectionType really changes. Assigning an equal value does
        /// not call it.
        /// </summary>
        private readonly System.Action _changed;
        private string _label;
        private ConnectionTypeOption _selectedConnectionType;

        internal EditablePortViewModel(string id, string label, ConnectionType connectionType, bool isOutput, System.Action<EditablePortViewModel> remove, System.Action changed)
        {
            Id = id;
            _label = label;
            IsOutput = isOutput;
            _changed = changed;
            // A connection type that matches no option falls back to the first entry, RCA, so the
            // selection is never null after construction.
            _selectedConnectionType = AllConnectionTypes.FirstOrDefault(option => option.Value == connectionType) ?? AllConnectionTypes[0];
            // The command passes this instance to the owner's callback, and the owner decides
            // whether the port is actually removed.
            RemoveCommand = CreateCommand(_ => remove(this));
        }

        public string Id { get; }
        public bool IsOutput { get; }
        public IReadOnlyList<ConnectionTypeOption> AvailableConnectionTypes => AllConnectionTypes;
        public System.Windows.Input.ICommand RemoveCommand { get; }

        public string Label
        {
            get => _label;
            set
            {
                // The callback runs only when SetField reports a change, so re-assigning the same
                // text does not trigger a republish.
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
                // Only an actual change of option notifies the owner.
                if (SetField(ref _selectedConnectionType, value))
                {
                    _changed();
                }
            }
        }

        /// <summary>
        /// A blank label becomes "OUT" or "IN" and other labels are trimmed, so "  Tape " is stored
        /// as "Tape". Outputs always sit on the bottom edge and inputs on the top.
        /// </summary>
        public PortDefinition ToPortDefinition(int portIndex)
        {
            return new PortDefinition(
                Id,
                string.IsNullOrWhiteSpace(Label) ? IsOutput ? "OUT" : "IN" : Label.Trim(),
                IsOutput ? PortSide.Bottom : PortSide.Top,
                IsOutput,
                SelectedConnectionType.Value,
                portIndex);
        }

        /// <summary>
        /// Keeps the same label rule as ToPortDefinition but carries no side or index, only
        /// identity, label, direction and connection type.
        /// </summary>
        public CustomPort ToCustomPort()
        {
            return new CustomPort
            {
                Id = Id,
                Label = string.IsNullOrWhiteSpace(Label) ? IsOutput ? "OUT" : "IN" : Label.Trim(),
                IsOutput = IsOutput,
                ConnectionType = SelectedConnectionType.Value
            };
        }
    }
}
