/*
 * Contract for the saved state of the topology canvas. It covers node positions keyed by device
 * id, connections removed by Guid, manual nodes, canvas devices and rooms removed by string id.
 * Reads return read-only collections, and changes go through separate add, save, update and remove
 * methods.
 */
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

internal interface ITopologyStateService
{
    IReadOnlyDictionary<string, NodePosition> GetPositions();
    void SavePosition(string deviceId, NodePosition pos);

    IReadOnlyList<ConnectionModel> GetConnections();
    void AddConnection(ConnectionModel conn);
    void RemoveConnection(Guid connectionId);

    /// <summary>
    /// Returns positions keyed by device id, in the same shape as GetPositions, for the ids given.
    /// </summary>
    IReadOnlyDictionary<string, NodePosition> ComputeAutoLayout(IEnumerable<string> deviceIds);

    IReadOnlyList<ManualNodeModel> GetManualNodes();
    void AddManualNode(ManualNodeModel node);
    void RemoveManualNode(string nodeId);

    IReadOnlyList<string> GetCanvasDeviceIds();
    void AddCanvasDevice(string deviceId);
    void RemoveCanvasDevice(string deviceId);

    IReadOnlyList<CanvasDeviceModel> GetCanvasDevices();
    void SaveCanvasDevice(CanvasDeviceModel device);

    IReadOnlyList<RoomModel> GetRooms();
    void AddRoom(RoomModel room);
    void UpdateRoom(RoomModel room);
    void RemoveRoom(string roomId);
}
