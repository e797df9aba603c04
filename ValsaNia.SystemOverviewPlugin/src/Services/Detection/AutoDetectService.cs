/*
 * Runs every audio-component detector and network-node detector for one discovery pass and
 * forwards each result to the caller only the first time it is seen. RunAsync also adds each new
 * component to the shared registry, while ScanOnlyAsync only reports what it finds. Both build
 * their own seen-sets and a lock for that call, then pass filtering callbacks to
 * RunDetectorsAsync. RunDetectorsAsync starts all detectors together and awaits them with
 * Task.WhenAll, raising progress callbacks around each one.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal sealed class AutoDetectService : IAutoDetectService
{
    private readonly IEnumerable<INodeDetector> _detectors;
    private readonly IEnumerable<INetworkNodeDetector> _networkDetectors;
    /// <summary>
    /// Only RunAsync writes to this registry; ScanOnlyAsync never touches it.
    /// </summary>
    private readonly IAudioComponentRegistry _registry;

    public AutoDetectService(
        IEnumerable<INodeDetector> detectors,
        IEnumerable<INetworkNodeDetector> networkDetectors,
        IAudioComponentRegistry registry)
    {
        _detectors = detectors;
        _networkDetectors = networkDetectors;
        _registry = registry;
    }

    public async Task RunAsync(
        Action<AudioComponentRegistration> onComponentFound,
        Action<ManualNodeModel>            onNetworkNodeFound,
        CancellationToken                  ct,
        Action<DetectorProgressInfo>?      onDetectorStarted   = null,
        Action<string>?                    onDetectorCompleted = null)
    {
        // These sets exist only for this call, so a later run reports the same devices again.
        // Audio ids are case-sensitive, but MAC and network ids ignore case, so "AA:BB" and
        // "aa:bb" count as one device.
        var seenAudioIds = new HashSet<string>();
        var seenMacAddrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNetIds   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Detectors may report from different threads at once, and HashSet is not thread-safe, so
        // every set access takes this lock.
        var gate = new object();

        await RunDetectorsAsync(
            onAudioFound: reg =>
            {
                // Online streaming services are configured in settings — never
                // surface them as discovered "audio components".
                if (reg.IsOnlineMusicService) return;
                bool isNew;
                lock (gate)
                {
                    // Trace: reg Id "x" with MAC "m" adds both and passes. A later reg Id "y" with
                    // MAC "m" adds "y" but fails on "m" and is dropped, though "y" stays recorded.
                    isNew = seenAudioIds.Add(reg.Id);
                    // MAC-level dedup: if two detectors both report the same
                    // device, keep only the first.
                    if (isNew && !string.IsNullOrEmpty(reg.MacAddress))
                        isNew = seenMacAddrs.Add(reg.MacAddress);
                }
                // Registration and the callback run outside the lock, so callbacks from different
                // detectors can overlap.
                if (!isNew) return;
                _registry.Register(reg);
                onComponentFound(reg);
            },
            onNetworkFound: node =>
            {
                // If no handler was given, network nodes are dropped before any dedup bookkeeping.
                if (onNetworkNodeFound is null) return;
                bool isNew;
                lock (gate) { isNew = seenNetIds.Add(node.Id); }
                if (!isNew) return;
                onNetworkNodeFound(node);
            },
            ct,
            onDetectorStarted,
            onDetectorCompleted);
    }

    public async Task ScanOnlyAsync(
        Action<AudioComponentRegistration> onComponentFound,
        Action<ManualNodeModel>            onNetworkNodeFound,
        CancellationToken                  ct,
        Action<DetectorProgressInfo>?      onDetectorStarted   = null,
        Action<string>?                    onDetectorCompleted = null)
    {
        var seenAudioIds = new HashSet<string>();
        var seenMacAddrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNetIds   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gate = new object();

        await RunDetectorsAsync(
            onAudioFound: reg =>
            {
                if (reg.IsOnlineMusicService) return;
                bool isNew;
                lock (gate)
                {
                    isNew = seenAudioIds.Add(reg.Id);
                    if (isNew && !string.IsNullOrEmpty(reg.MacAddress))
                        isNew = seenMacAddrs.Add(reg.MacAddress);
                }
                if (!isNew) return;
                onComponentFound(reg);
            },
            onNetworkFound: node =>
            {
                if (onNetworkNodeFound is null) return;
                bool isNew;
                lock (gate) { isNew = seenNetIds.Add(node.Id); }
                if (!isNew) return;
                onNetworkNodeFound(node);
            },
            ct,
            onDetectorStarted,
            onDetectorCompleted);
    }

    // Runs every registered detector concurrently, raising the started/finished
    // progress callbacks around each one. The id is the detector type's full name.
    private async Task RunDetectorsAsync(
        Action<AudioComponentRegistration> onAudioFound,
        Action<ManualNodeModel>            onNetworkFound,
        CancellationToken                  ct,
        Action<DetectorProgressInfo>?      onDetectorStarted,
        Action<string>?                    onDetectorCompleted)
    {
        // Select is lazy, so no detector starts until Task.WhenAll enumerates both sequences.
        // onDetectorStarted fires as each task is created.
        var tasks = _detectors.Select(d => RunOneAsync(
            DetectorId(d), d.DisplayName, d.EstimatedDuration,
            () => d.DetectAsync(onAudioFound,   ct)));

        var netTasks = _networkDetectors.Select(d => RunOneAsync(
            DetectorId(d), d.DisplayName, d.EstimatedDuration,
            () => d.DetectAsync(onNetworkFound, ct)));

        // A failing detector does not stop the others; its exception surfaces here only after
        // every task has finished.
        await Task.WhenAll(tasks.Concat(netTasks));

        async Task RunOneAsync(
            string                id,
            string                name,
            TimeSpan              estimate,
            Func<Task>            run)
        {
            onDetectorStarted?.Invoke(new DetectorProgressInfo(id, name, estimate));
            try
            {
                // The finally block raises completion even when run throws or is cancelled, so
                // every started id gets a matching completed id.
                await run();
            }
            finally
            {
                onDetectorCompleted?.Invoke(id);
            }
        }
    }

    /// <summary>
    /// FullName can be null for some types, so Name is the fallback. Two detectors of the same type
    /// get the same id.
    /// </summary>
    private static string DetectorId(object detector)
        => detector.GetType().FullName ?? detector.GetType().Name;
}
