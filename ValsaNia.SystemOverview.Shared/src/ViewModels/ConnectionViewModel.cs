/*
 * Holds one connection between two device ports for display in the inspector. Ids come either from
 * a ConnectionModel or from explicit arguments, and ToModel writes them back. Device and port
 * names keep their placeholder text until UpdateEndpointDetails is given the current device nodes.
 * SetActivityReason sets ActiveReason, IsActive, StatusText and IsAudioFlowing together from one
 * reason string.
 */
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public sealed class ConnectionViewModel : OverviewViewModel, IConnectionInspectorViewModel
{
    /// <summary>
    /// Keeps the model's Id, so ToModel returns a model with the same id it was built from.
    /// </summary>
    public ConnectionViewModel(ConnectionModel model)
    {
        Id               = model.Id;
        SourceDeviceId   = model.SourceDeviceId;
        TargetDeviceId   = model.TargetDeviceId;
        Type             = model.Type;
        IsPassiveTarget  = model.IsPassiveTarget;
        SourcePortId     = model.SourcePortId;
        TargetPortId     = model.TargetPortId;
    }

    /// <summary>
    /// IsPassiveTarget stays false here, and Id keeps the new Guid from its initializer.
    /// </summary>
    public ConnectionViewModel(
        string sourceDeviceId,
        string targetDeviceId,
        ConnectionType type,
        string? sourcePortId = null,
        string? targetPortId = null)
    {
        SourceDeviceId  = sourceDeviceId;
        TargetDeviceId  = targetDeviceId;
        Type            = type;
        SourcePortId    = sourcePortId;
        TargetPortId    = targetPortId;
    }

    /// <summary>
    /// The initializer runs before either constructor body, so the model constructor overwrites
    /// this Guid with the stored id.
    /// </summary>
    public Guid   Id             { get; } = Guid.NewGuid();
    public string SourceDeviceId { get; }
    public string TargetDeviceId { get; }
    public ConnectionType Type { get; }
    public bool IsPassiveTarget { get; }
    public string? SourcePortId { get; }
    public string? TargetPortId { get; }

    public string TypeDisplayName => Type switch
    {
        ConnectionType.RCA  => "RCA",
        ConnectionType.HDMI => "HDMI",
        ConnectionType.USB  => "USB",
        _ => Type.ToString()
    };

    public string SourceRoleLabel => "Output";
    public string TargetRoleLabel => "Input";

    private string _sourceDeviceName = "Unknown device";
    public string SourceDeviceName
    {
        get => _sourceDeviceName;
        private set => SetField(ref _sourceDeviceName, value);
    }

    private string _sourcePortName = "Output";
    public string SourcePortName
    {
        get => _sourcePortName;
        private set => SetField(ref _sourcePortName, value);
    }

    private string _targetDeviceName = "Unknown device";
    public string TargetDeviceName
    {
        get => _targetDeviceName;
        private set => SetField(ref _targetDeviceName, value);
    }

    private string _targetPortName = "Input";
    public string TargetPortName
    {
        get => _targetPortName;
        private set => SetField(ref _targetPortName, value);
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        private set
        {
            // StatusText is computed from IsActive, so it is raised only when IsActive actually
            // changes.
            if (SetField(ref _isActive, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    public string StatusText => IsActive ? "Active" : "Inactive";

    private string? _activeReason;
    public string? ActiveReason
    {
        get => _activeReason;
        private set
        {
            // HasActiveReason is derived from ActiveReason, so bindings on it must be told when
            // the reason changes.
            if (SetField(ref _activeReason, value))
                OnPropertyChanged(nameof(HasActiveReason));
        }
    }

    public bool HasActiveReason => !string.IsNullOrWhiteSpace(ActiveReason);

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    private bool _isAudioFlowing;
    public bool IsAudioFlowing
    {
        get => _isAudioFlowing;
        set => SetField(ref _isAudioFlowing, value);
    }

    /// <summary>
    /// Device nodes are matched by DeviceId, and the first match wins. An unknown device shows its
    /// raw id. A missing port falls back to the type name: an HDMI connection with no resolvable
    /// source port shows "HDMI output".
    /// </summary>
    public void UpdateEndpointDetails(IReadOnlyList<DeviceNodeViewModel> nodes)
    {
        var sourceNode = nodes.FirstOrDefault(n => n.DeviceId == SourceDeviceId);
        var targetNode = nodes.FirstOrDefault(n => n.DeviceId == TargetDeviceId);

        SourceDeviceName = sourceNode?.DeviceName ?? SourceDeviceId;
        TargetDeviceName = targetNode?.DeviceName ?? TargetDeviceId;

        var sourcePort = ResolvePort(sourceNode, SourcePortId, isOutput: true);
        var targetPort = ResolvePort(targetNode, TargetPortId, isOutput: false);

        SourcePortName = sourcePort?.Label ?? $"{TypeDisplayName} output";
        TargetPortName = targetPort?.Label ?? $"{TypeDisplayName} input";
    }

    public void SetActivityReason(string? reason)
    {
        // Whitespace-only reasons become null, so "  " marks the connection inactive and stops the
        // audio-flow flag.
        ActiveReason = string.IsNullOrWhiteSpace(reason) ? null : reason;
        IsActive = ActiveReason is not null;
        IsAudioFlowing = IsActive;
    }

    public ConnectionModel ToModel() => new(Id, SourceDeviceId, TargetDeviceId, Type, IsPassiveTarget,
        SourcePortId, TargetPortId);

    /// <summary>
    /// Looks for the stored port id among ports of the requested direction first. If no port of
    /// that direction has the id, it takes the lowest-PortIndex port of that direction that accepts
    /// this connection's Type. It returns null when there is no node or no compatible port.
    /// </summary>
    private PortDefinition? ResolvePort(DeviceNodeViewModel? node, string? portId, bool isOutput)
    {
        if (node is null)
            return null;

        var port = node.Ports.FirstOrDefault(p => p.IsOutput == isOutput && p.Id == portId);
        if (port is not null)
            return port;

        return node.Ports
            .Where(p => p.IsOutput == isOutput && p.CompatibleConnectionType == Type)
            .OrderBy(p => p.PortIndex)
            .FirstOrDefault();
    }
}
