/*
 * Holds one directed audio connection between a source and a target device. It is built either
 * from a stored ConnectionModel, keeping that model's Id, or from endpoint ids with a fresh Id,
 * and ToModel turns it back into a model. Endpoint names keep their placeholder text until
 * UpdateEndpointDetails looks up the nodes by device id and resolves port labels.
 * SetActivityReason sets ActiveReason, IsActive and IsAudioFlowing together, and the setters raise
 * extra notifications for the computed StatusText and HasActiveReason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Controls;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
///     A connection between two components.
/// </summary>
public sealed class ConnectionViewModel : BaseViewModel, IConnectionInspectorViewModel
{
    private string _sourceDeviceName = "Unknown device";
    private string _sourcePortName = "Output";
    private string _targetDeviceName = "Unknown device";
    private string _targetPortName = "Input";
    private bool _isActive;
    private string? _activeReason;
    private bool _isSelected;
    private bool _isAudioFlowing;

    /// <summary>
    /// Assigning Id here replaces the Guid.NewGuid() initializer, so a connection loaded from a
    /// model keeps its stored identity.
    /// </summary>
    public ConnectionViewModel(ConnectionModel model)
    {
        Id = model.Id;
        SourceDeviceId = model.SourceDeviceId;
        TargetDeviceId = model.TargetDeviceId;
        Type = model.Type;
        IsPassiveTarget = model.IsPassiveTarget;
        SourcePortId = model.SourcePortId;
        TargetPortId = model.TargetPortId;
    }

    /// <summary>
    /// New connections keep the freshly generated Id, and IsPassiveTarget stays false. Null port
    /// ids make ResolvePort fall back to the first compatible port of the right direction.
    /// </summary>
    public ConnectionViewModel(
        string sourceDeviceId,
        string targetDeviceId,
        ConnectionType type,
        string? sourcePortId = null,
        string? targetPortId = null)
    {
        SourceDeviceId = sourceDeviceId;
        TargetDeviceId = targetDeviceId;
        Type = type;
        SourcePortId = sourcePortId;
        TargetPortId = targetPortId;
    }

    public Guid Id { get; } = Guid.NewGuid();

    public string SourceDeviceId { get; }

    public string TargetDeviceId { get; }

    public ConnectionType Type { get; }

    public bool IsPassiveTarget { get; }

    public string? SourcePortId { get; }

    public string? TargetPortId { get; }

    public string TypeDisplayName =>
        Type switch
        {
            ConnectionType.RCA => "RCA",
            ConnectionType.HDMI => "HDMI",
            ConnectionType.USB => "USB",
            _ => Type.ToString()
        };

    public string SourceRoleLabel => "Output";

    public string TargetRoleLabel => "Input";

    public string SourceDeviceName
    {
        get => _sourceDeviceName;
        private set => SetField(ref _sourceDeviceName, value);
    }

    public string SourcePortName
    {
        get => _sourcePortName;
        private set => SetField(ref _sourcePortName, value);
    }

    public string TargetDeviceName
    {
        get => _targetDeviceName;
        private set => SetField(ref _targetDeviceName, value);
    }

    public string TargetPortName
    {
        get => _targetPortName;
        private set => SetField(ref _targetPortName, value);
    }

    /// <summary>
    /// StatusText is computed from IsActive, so its change is raised here as well; without that,
    /// bound status text would go stale.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (SetField(ref _isActive, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string StatusText => IsActive ? "Active" : "Inactive";

    /// <summary>
    /// HasActiveReason is derived from this value, so it is notified on every actual change.
    /// </summary>
    public string? ActiveReason
    {
        get => _activeReason;
        private set
        {
            if (SetField(ref _activeReason, value))
            {
                OnPropertyChanged(nameof(HasActiveReason));
            }
        }
    }

    public bool HasActiveReason => !string.IsNullOrWhiteSpace(ActiveReason);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }


    public bool IsAudioFlowing
    {
        get => _isAudioFlowing;
        set => SetField(ref _isAudioFlowing, value);
    }

    /// <summary>
    /// Passes the same Id back, so a connection built from a model round-trips under one identity.
    /// </summary>
    public ConnectionModel ToModel() => new(
        Id,
        SourceDeviceId,
        TargetDeviceId,
        Type,
        IsPassiveTarget,
        SourcePortId,
        TargetPortId);

    /// <summary>
    /// Uses the first node whose DeviceId matches. A missing node leaves the raw device id as the
    /// name and gives a type-based port label; for example, an HDMI connection whose source node is
    /// absent shows "HDMI output".
    /// </summary>
    public void UpdateEndpointDetails(IReadOnlyList<DeviceNodeViewModel> nodes)
    {
        var sourceNode = nodes.FirstOrDefault(n => n.DeviceId == SourceDeviceId);
        var targetNode = nodes.FirstOrDefault(n => n.DeviceId == TargetDeviceId);

        SourceDeviceName = sourceNode?.DeviceName ?? SourceDeviceId;
        TargetDeviceName = targetNode?.DeviceName ?? TargetDeviceId;

        SourcePortName = ResolvePort(sourceNode, SourcePortId, true)?.Label ?? $"{TypeDisplayName} output";
        TargetPortName = ResolvePort(targetNode, TargetPortId, false)?.Label ?? $"{TypeDisplayName} input";
    }

    /// <summary>
    /// Empty or whitespace reasons become null, so a value such as "  " leaves the connection
    /// inactive with no audio flowing. ActiveReason is set first because IsActive and
    /// IsAudioFlowing are read from it.
    /// </summary>
    public void SetActivityReason(string? reason)
    {
        ActiveReason = string.IsNullOrWhiteSpace(reason) ? null : reason;
        IsActive = ActiveReason != null;
        IsAudioFlowing = IsActive;
    }

    /// <summary>
    /// Returns null for a missing node, which makes the caller use its fallback label. It first
    /// looks for an exact match on direction and id. If none matches, it takes the port with the
    /// lowest PortIndex of the same direction whose compatible type equals this connection's Type.
    /// </summary>
    private PortDefinition? ResolvePort(DeviceNodeViewModel? node, string? portId, bool isOutput)
    {
        if (node == null)
        {
            return null;
        }

        var port = node.Ports.FirstOrDefault(p => p.IsOutput == isOutput && p.Id == portId);

        return port ?? node.Ports
            .Where(p => p.IsOutput == isOutput && p.CompatibleConnectionType == Type)
            .OrderBy(p => p.PortIndex)
            .FirstOrDefault();
    }
}
