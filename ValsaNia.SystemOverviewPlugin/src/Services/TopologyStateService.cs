/*
 * Keeps the system overview's layout state (node positions, connections, manual nodes, canvas
 * devices and rooms) in memory and persists it as indented JSON in a per-user file. The
 * constructor loads that file once. Mutators change the collections under one shared lock and then
 * call ScheduleSave, which restarts a 500 ms one-shot timer so a burst of edits produces a single
 * write. Getters hand out copies taken under the lock. The two development-configuration
 * notifications export the current state to, or replace it from, a file inside a given
 * configuration directory.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValsaNia.Contracts.Features.DevelopmentTools.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using Environment = System.Environment;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

internal sealed class TopologyStateService : ITopologyStateService,
    INotificationListner<CreateDevelopmentConfigurationNotification>,
    INotificationListner<ApplyDevelopmentConfigurationNotification>
{
    /// <summary>
    /// Per-user location under the local application data folder; the internal constructor accepts
    /// another path instead.
    /// </summary>
    private static readonly string DefaultFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValsaNia",
        "system-overview.json");

    /// <summary>
    /// Enums are written as names rather than numbers, and property names match regardless of case
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Subfolder and file name used inside a development configuration directory.
    /// </summary>
    private const string ConfigurationDirectoryName = "SystemOverview";
    private const string ConfigurationFileName = "system-overview.json";

    private readonly string _filePath;
    private readonly Dictionary<string, NodePosition> _positions = [];
    private readonly List<ConnectionModel> _connections = [];
    private readonly List<ManualNodeModel> _manualNodes = [];
    /// <summary>
    /// Ids of devices shown on the canvas, kept apart from _canvasDevices; among the mutators only
    /// RemoveCanvasDevice changes both.
    /// </summary>
    private readonly HashSet<string> _canvasDeviceIds = [];
    private readonly List<CanvasDeviceModel> _canvasDevices = [];
    private readonly List<RoomModel> _rooms = [];
    /// <summary>
    /// Guards every collection and _saveTimer; the timer callback takes it too, so a save never
    /// serializes a half-applied change.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first change and after a notification cancels the pending save.
    /// </summary>
    private Timer? _saveTimer;

    public TopologyStateService() : this(DefaultFilePath)
    {
    }

    internal TopologyStateService(string filePath)
    {
        _filePath = filePath;
        // A missing, unreadable or malformed file leaves the service empty rather than failing
        // construction.
        Load();
    }

    public IReadOnlyDictionary<string, NodePosition> GetPositions()
    {
        // Returning a copy lets callers enumerate while other threads keep editing the live
        // collections.
        lock (_lock)
            return new Dictionary<string, NodePosition>(_positions);
    }


    public IReadOnlyList<ConnectionModel> GetConnections()
    {
        lock (_lock)
            return _connections.ToList();
    }

    public IReadOnlyList<ManualNodeModel> GetManualNodes()
    {
        lock (_lock)
            return _manualNodes.ToList();
    }

    public IReadOnlyList<string> GetCanvasDeviceIds()
    {
        lock (_lock)
            return _canvasDeviceIds.ToList();
    }

    public void SavePosition(string deviceId, NodePosition pos)
    {
        lock (_lock)
        {
            _positions[deviceId] = pos;
            ScheduleSave();
        }
    }

    public void AddConnection(ConnectionModel conn)
    {
        lock (_lock)
        {
            // Duplicates are matched by source, target and type, not by Id, so re-adding the same
            // link replaces the old entry even if its Id differs.
            _connections.RemoveAll(c =>
                c.SourceDeviceId == conn.SourceDeviceId &&
                c.TargetDeviceId == conn.TargetDeviceId &&
                c.Type == conn.Type);
            _connections.Add(conn);
            ScheduleSave();
        }
    }

    public void RemoveConnection(Guid connectionId)
    {
        lock (_lock)
        {
            _connections.RemoveAll(c => c.Id == connectionId);
            ScheduleSave();
        }
    }

    public void AddManualNode(ManualNodeModel node)
    {
        lock (_lock)
        {
            // Upsert by Id: the old node is removed and the new one appended, so an updated node
            // moves to the end of the list.
            _manualNodes.RemoveAll(n => n.Id == node.Id);
            _manualNodes.Add(node);
            ScheduleSave();
        }
    }

    public void RemoveManualNode(string nodeId)
    {
        lock (_lock)
        {
            _manualNodes.RemoveAll(n => n.Id == nodeId);
            ScheduleSave();
        }
    }

    public void AddCanvasDevice(string deviceId)
    {
        lock (_lock)
        {
            // HashSet.Add returns false for an id already present, so repeats do not restart the
            // save timer.
            if (_canvasDeviceIds.Add(deviceId))
                ScheduleSave();
        }
    }

    public void RemoveCanvasDevice(string deviceId)
    {
        lock (_lock)
        {
            // The non-short-circuit | runs both removals even when the first succeeds; a save is
            // scheduled if either collection changed.
            if (_canvasDeviceIds.Remove(deviceId) | _canvasDevices.RemoveAll(d => d.Id == deviceId) > 0)
                ScheduleSave();
        }
    }

    public IReadOnlyList<CanvasDeviceModel> GetCanvasDevices()
    {
        lock (_lock)
            return _canvasDevices.ToList();
    }

    public void SaveCanvasDevice(CanvasDeviceModel device)
    {
        lock (_lock)
        {
            // Only the model list changes; the id set returned by GetCanvasDeviceIds is left as
            // is.
            _canvasDevices.RemoveAll(d => d.Id == device.Id);
            _canvasDevices.Add(device);
            ScheduleSave();
        }
    }

    public IReadOnlyList<RoomModel> GetRooms()
    {
        lock (_lock)
            return _rooms.ToList();
    }

    public void AddRoom(RoomModel room)
    {
        lock (_lock)
        {
            // An existing room moves to the end here, whereas UpdateRoom replaces it in place.
            _rooms.RemoveAll(r => r.Id == room.Id);
            _rooms.Add(room);
            ScheduleSave();
        }
    }

    public void UpdateRoom(RoomModel room)
    {
        lock (_lock)
        {
            var idx = _rooms.FindIndex(r => r.Id == room.Id);
            if (idx >= 0) _rooms[idx] = room; else _rooms.Add(room);
            ScheduleSave();
        }
    }

    public void RemoveRoom(string roomId)
    {
        lock (_lock)
        {
            _rooms.RemoveAll(r => r.Id == roomId);
            ScheduleSave();
        }
    }

    public IReadOnlyDictionary<string, NodePosition> ComputeAutoLayout(IEnumerable<string> deviceIds)
    {
        var result = new Dictionary<string, NodePosition>();
        var list = deviceIds.ToList();
        // Grid of five columns spaced 178 by 148, offset by (40, 80); for example i = 7 gives
        // column 2, row 1, so (2*178+40, 148+80) = (396, 228).
        const double xStep = 178.0;
        const double yStep = 148.0;
        const int cols = 5;
        for (var i = 0; i < list.Count; i++)
        {
            var col = i % cols;
            var row = i / cols;
            result[list[i]] = new NodePosition(col * xStep + 40, row * yStep + 80);
        }

        // Positions are computed outside the lock and overwrite any stored entries for those ids;
        // other ids keep theirs, and a repeated id keeps the position of its last occurrence.
        lock (_lock)
        {
            foreach (var (id, pos) in result)
                _positions[id] = pos;
            ScheduleSave();
        }

        return result;
    }

    private void ScheduleSave()
    {
        // Replacing the timer with a fresh one-shot (infinite period) debounces saves, so the
        // write happens 500 ms after the last change.
        _saveTimer?.Dispose();
        _saveTimer = new Timer(_ => Save(), null, TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
    }

    private void Save()
    {
        try
        {
            // Runs on a timer thread; failures are swallowed, so after a failed save the file is
            // rewritten only when another change schedules a new save.
            lock (_lock)
            {
                var layout = CreateLayoutSnapshot();
                // Creates the parent folder on first save; nothing happens if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.WriteAllText(_filePath, JsonSerializer.Serialize(layout, JsonOptions));
            }
        }
        catch
        {
            // ignored
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            var layout = JsonSerializer.Deserialize<TopologyLayout>(json, JsonOptions);
            if (layout is null) return;

            // The collections are still empty here, so ApplyLayout's additive merge simply fills
            // them.
            ApplyLayout(layout);
        }
        catch
        {
            // ignored
        }
    }

    public Task HandleNotification(CreateDevelopmentConfigurationNotification notification)
    {
        // Target is <configuration directory>/SystemOverview/system-overview.json; the subfolder
        // is created if needed.
        var directory = Path.Combine(notification.ConfigurationDirectory, ConfigurationDirectoryName);
        Directory.CreateDirectory(directory);

        lock (_lock)
        {
            // Cancels the pending save; the snapshot comes from memory, so edits not yet written
            // to the user file are still exported.
            _saveTimer?.Dispose();
            _saveTimer = null;

            var layout = CreateLayoutSnapshot();
            File.WriteAllText(
                Path.Combine(directory, ConfigurationFileName),
                JsonSerializer.Serialize(layout, JsonOptions));
        }

        return Task.CompletedTask;
    }

    public Task HandleNotification(ApplyDevelopmentConfigurationNotification notification)
    {
        var directory = Path.Combine(notification.ConfigurationDirectory, ConfigurationDirectoryName);
        // A configuration without a SystemOverview folder leaves the current state and user file
        // untouched.
        if (!Directory.Exists(directory))
            return Task.CompletedTask;

        var configurationPath = Path.Combine(directory, ConfigurationFileName);
        TopologyLayout? layout = null;
        // Parsing happens before taking the lock or touching any file or state, so malformed JSON
        // or a null document throws without disturbing the current layout.
        if (File.Exists(configurationPath))
        {
            var json = File.ReadAllText(configurationPath);
            layout = JsonSerializer.Deserialize<TopologyLayout>(json, JsonOptions)
                     ?? throw new InvalidDataException("The System Overview configuration is empty.");
        }

        lock (_lock)
        {
            _saveTimer?.Dispose();
            _saveTimer = null;

            // The user file is made to mirror the configuration: overwritten by the configuration
            // file when it exists, deleted when the folder has none, so the next startup loads the
            // same state.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            if (File.Exists(configurationPath))
                File.Copy(configurationPath, _filePath, overwrite: true);
            else
                File.Delete(_filePath);

            // ApplyLayout only adds, so clearing first keeps old and new entries from mixing.
            ClearState();
            if (layout is not null)
                ApplyLayout(layout);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies each collection so serialization works on values detached from later edits.
    /// </summary>
    private TopologyLayout CreateLayoutSnapshot()
    {
        return new TopologyLayout(
            new Dictionary<string, NodePosition>(_positions),
            _connections.ToList(),
            DateTimeOffset.Now,
            _manualNodes.ToList(),
            _canvasDeviceIds.ToList(),
            null,
            _rooms.ToList(),
            _canvasDevices.ToList());
    }

    private void ClearState()
    {
        _positions.Clear();
        _connections.Clear();
        _manualNodes.Clear();
        _canvasDeviceIds.Clear();
        _canvasDevices.Clear();
        _rooms.Clear();
    }

    private void ApplyLayout(TopologyLayout layout)
    {
        foreach (var (id, pos) in layout.NodePositions)
            _positions[id] = pos;
        _connections.AddRange(layout.Connections);
        // Manual nodes, canvas ids, canvas devices and rooms may be absent from a stored file, so
        // these are null-checked; positions and connections are read unchecked.
        if (layout.ManualNodes is not null)
            _manualNodes.AddRange(layout.ManualNodes);
        if (layout.CanvasDeviceIds is not null)
        {
            foreach (var id in layout.CanvasDeviceIds)
                _canvasDeviceIds.Add(id);
        }
        else
        {
            // Migrate from older format: devices whose icons live on the canvas are
            // recorded in the positions map. Exclude manual nodes and hidden devices,
            // which are stored in the layout but are not visible icons.
            var manualIds = _manualNodes.Select(m => m.Id).ToHashSet();
            var hiddenIds = layout.HiddenDeviceIds?.ToHashSet() ?? [];
            foreach (var id in _positions.Keys)
                if (!manualIds.Contains(id) && !hiddenIds.Contains(id))
                    _canvasDeviceIds.Add(id);
        }

        if (layout.CanvasDevices is not null)
            _canvasDevices.AddRange(layout.CanvasDevices);

        if (layout.Rooms is not null)
            _rooms.AddRange(layout.Rooms);
    }
}
