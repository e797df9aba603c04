using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Persisted topology layout.
/// </summary>
public record TopologyLayout(
    Dictionary<string, NodePosition> NodePositions,
    List<ConnectionModel> Connections,
    DateTimeOffset LastModified,
    List<ManualNodeModel>? ManualNodes = null,
    List<string>? CanvasDeviceIds = null,
    List<string>? HiddenDeviceIds = null,
    List<RoomModel>? Rooms = null,
    List<CanvasDeviceModel>? CanvasDevices = null);
