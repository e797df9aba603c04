using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// ViewModel for the auto-detect overlay. Multi-step wizard: Detecting →
/// Selecting → (close on Add). Each detector gets its own progress bar so the
/// user has a visible "in motion" indicator per detector instead of one
/// generic spinner.
/// </summary>
public sealed class AutoDetectViewModel : OverviewViewModel, IDisposable
{
    internal AutoDetectViewModel(IAutoDetectService service, IDispatcherService dispatcher)
    {
        _service = service;
        _dispatcher = dispatcher;
        // The timer fires on a thread-pool thread, so each tick is marshalled to the dispatcher
        // and re-checks disposal there, since a tick can already be queued when Dispose runs.
        _progressTimer = new Timer(_ => _dispatcher.Invoke(() =>
        {
            if (!_disposed) OnProgressTimerTick(null, EventArgs.Empty);
        }));

        StopCommand = CreateCommand(
            execute: _ => StopDetection(),
            canExecute: _ => IsRunning);

        SelectAllCommand = CreateCommand(
            execute: _ => SetAllSelected(true));
        DeselectAllCommand = CreateCommand(
            execute: _ => SetAllSelected(false));
        AddToCanvasCommand = CreateCommand(
            execute: _ => StartAdding());
        BackCommand = CreateCommand(
            execute: _ => GoBack());
        // Disabled while adding so the wizard cannot be closed or bumped to a new session while
        // AddRequested is still awaiting.
        CancelCommand = CreateCommand(
            execute: _ => CancelOrClose(),
            canExecute: _ => !IsAddingStep);
    }

    private readonly IAutoDetectService _service;
    private readonly IDispatcherService _dispatcher;
    private readonly Timer _progressTimer;

    private CancellationTokenSource? _cts;
    private bool                     _disposed;

    // Mutations to UI-bound state must come back through the dispatcher, but
    // there is a window between "cancel requested" and "detection actually
    // stops" where a callback can already be queued or even running. Treating
    // every cancel + restart as a new scan session and ignoring callbacks
    // from an older session keeps the results list stable.
    private int _scanVersion;

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }

    private AutoDetectWizardStep _step;
    /// <summary>Current wizard step — drives which panel the overlay shows.</summary>
    public AutoDetectWizardStep Step
    {
        get => _step;
        private set
        {
            if (SetField(ref _step, value))
            {
                OnPropertyChanged(nameof(IsDetectingStep));
                OnPropertyChanged(nameof(IsSelectingStep));
                OnPropertyChanged(nameof(IsAddingStep));
            }
        }
    }

    public bool IsDetectingStep => Step == AutoDetectWizardStep.Detecting;
    public bool IsSelectingStep => Step == AutoDetectWizardStep.Selecting;
    public bool IsAddingStep    => Step == AutoDetectWizardStep.Adding;

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        private set => SetField(ref _isRunning, value);
    }

    // ---- Detecting step ----

    /// <summary>
    /// One progress card per detector that ran (or is running) in the current
    /// scan — ordered by registration order so the UI layout stays stable.
    /// </summary>
    public ObservableCollection<DetectorProgressViewModel> Detectors { get; } = [];

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    private int _foundCount;
    public int FoundCount
    {
        get => _foundCount;
        private set => SetField(ref _foundCount, value);
    }

    // ---- Selecting step ----

    public ObservableCollection<DetectedItemViewModel> DetectedItems { get; } = [];

    private bool _hasDetectedItems;
    public bool HasDetectedItems
    {
        get => _hasDetectedItems;
        private set => SetField(ref _hasDetectedItems, value);
    }

    // ---- Adding step ----

    private string _addingStatusText = "Adding components to System Overview…";
    public string AddingStatusText
    {
        get => _addingStatusText;
        private set => SetField(ref _addingStatusText, value);
    }

    public ICommand StopCommand       { get; }
    public ICommand SelectAllCommand  { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand AddToCanvasCommand { get; }
    public ICommand BackCommand       { get; }
    public ICommand CancelCommand     { get; }

    /// <summary>Called with selected components to register and add them to the canvas.</summary>
    public Func<IReadOnlyList<AudioComponentRegistration>, IReadOnlyList<ManualNodeModel>, Task>? AddRequested;

    /// <summary>
    /// Component ids that already exist on the canvas. Items with these ids
    /// are skipped during the scan so re-running detection never lists
    /// devices the user has already added.
    /// </summary>
    private HashSet<string> _existingNodeIds = [];

    public void Open(IEnumerable<string>? existingNodeIds = null)
    {
        if (_disposed) return;
        // A null argument yields an empty set, so nothing is filtered; duplicate ids collapse into
        // one entry.
        _existingNodeIds = existingNodeIds?.ToHashSet() ?? [];
        DetectedItems.Clear();
        Detectors.Clear();
        HasDetectedItems = false;
        FoundCount = 0;
        Step = AutoDetectWizardStep.Detecting;
        IsOpen = true;
        StartDetection();
    }

    /// <summary>
    /// Kicks off a fresh scan from the Detecting step.
    ///
    /// The inner <c>version</c> captured here identifies this
    /// scan session; every callback the discovery service sends carries the
    /// session it was made for, so a late arrival from a cancelled or
    /// restarted scan is dropped on arrival — so a
    /// device can't be added to the list twice no matter how scans,
    /// cancels, and restarts interleave.
    /// </summary>
    private async void StartDetection()
    {
        if (_disposed) return;

        // Cancels any scan still in flight before the version bump, so its remaining callbacks
        // carry a stale version and are dropped by OnScanMarshal.
        _cts?.Cancel();
        int version = ++_scanVersion;

        // Held in a local as well as the field so the finally block disposes this session's source
        // even if a newer scan has already replaced _cts.
        var cancellation = new CancellationTokenSource();
        _cts = cancellation;

        IsRunning   = true;
        FoundCount  = 0;
        StatusText  = "Scanning for devices on your network…";
        Detectors.Clear();
        // Ticks every 100 ms starting immediately, so each progress bar moves about ten times a
        // second.
        _progressTimer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(100));

        try
        {
            // Each callback wraps its work in OnScanMarshal with this session's version;
            // OnComponentFound and the others marshal again, so the work runs as a nested
            // dispatcher call.
            await _service.ScanOnlyAsync(
                onComponentFound: component => OnScanMarshal(version, () => OnComponentFound(component)),
                onNetworkNodeFound: node => OnScanMarshal(version, () => OnNetworkNodeFound(node)),
                ct:            cancellation.Token,
                onDetectorStarted:   detector => OnScanMarshal(version, () => OnDetectorStarted(detector)),
                onDetectorCompleted: detector  => OnScanMarshal(version, () => OnDetectorCompleted(detector)));

            // Runs only when the scan returned normally; a cancellation or failure goes to the
            // catch blocks instead.
            OnScanMarshal(version, () => StatusText = "Finishing up…");

            // Give results that arrive shortly after the scan returns a short
            // grace period before moving on to the selection step.
            await Task.Delay(TrailingDiscoveryGrace, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            OnScanMarshal(version, () => StatusText = "Scan stopped");
        }
        catch (Exception ex)
        {
            OnScanMarshal(version, () => StatusText = $"Scan failed: {ex.Message}");
        }
        finally
        {
            // Clears the field only if it still points at this session's source, so a newer scan's
            // source is never dropped.
            if (_cts == cancellation) _cts = null;
            cancellation.Dispose();
            // Runs for every outcome, but a superseded or closed session does nothing, so an old
            // scan cannot stop the timer or change the step for a newer one.
            OnScanMarshal(version, () =>
            {
                if (_disposed) return;
                _progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                IsRunning = false;
                // Keeps "Scan stopped" and "Scan failed" messages; only the in-progress texts are
                // replaced with a summary, e.g. FoundCount 1 gives "1 component found".
                if (StatusText.StartsWith("Scanning") || StatusText == "Finishing up…")
                    StatusText = FoundCount == 0
                        ? "No new components found"
                        : $"Scan complete — {FoundCount} component{(FoundCount == 1 ? "" : "s")} found";
                GoToSelectionStep();
            });
        }
    }

    /// <summary>Marshals <paramref name="action"/> to the UI thread unless the scan that captured it has already been superseded.</summary>
    private void OnScanMarshal(int version, Action action)
    {
        _dispatcher.Invoke(() =>
        {
            // Drops the action when disposed, closed, or when the version no longer matches the
            // latest scan, which makes late callbacks harmless.
            if (!_disposed && IsOpen && version == _scanVersion) action();
        });
    }

    private void OnProgressTimerTick(object? sender, EventArgs e)
    {
        foreach (var detector in Detectors)
            detector.Tick();
    }

    private void OnDetectorStarted(DetectorProgressInfo info)
    {
        _dispatcher.Invoke(() => Detectors.Add(new DetectorProgressViewModel(info)));
    }

    private void OnDetectorCompleted(string detectorId)
    {
        _dispatcher.Invoke(() =>
        {
            // Ids that match no card are ignored; if two cards share an id, only the first is
            // completed.
            var detector = Detectors.FirstOrDefault(d => d.Id == detectorId);
            detector?.Complete();
        });
    }

    private void StopDetection()
    {
        _cts?.Cancel();
        // The final status is set later by the scan's catch and finally blocks, once the
        // cancellation actually takes effect.
        StatusText = "Stopping scan…";
    }

    private void GoToSelectionStep()
    {
        HasDetectedItems = DetectedItems.Count > 0;
        Step = AutoDetectWizardStep.Selecting;
    }

    private void GoBack()
    {
        DetectedItems.Clear();
        HasDetectedItems = false;
        FoundCount = 0;
        StatusText = string.Empty;
        Step = AutoDetectWizardStep.Detecting;
        // Restarting always bumps the session version, so results from the previous run cannot
        // reappear in the cleared list.
        StartDetection();
    }

    private void SetAllSelected(bool selected)
    {
        foreach (var item in DetectedItems)
            item.IsSelected = selected;
    }

    private async void StartAdding()
    {
        Step = AutoDetectWizardStep.Adding;
        AddingStatusText = "Adding components to canvas…";

        // Items are split by which wrapper is non-null; the null-forgiving access relies on
        // IsAudioComponent being true only when the registration is set.
        var selectedComponents = DetectedItems
            .Where(i => i.IsSelected && i.IsAudioComponent)
            .Select(i => i.AudioComponentRegistration!)
            .ToList();

        var selectedNodes = DetectedItems
            .Where(i => i.IsSelected && !i.IsAudioComponent)
            .Select(i => i.ManualNode!)
            .ToList();

        try
        {
            // With no handler attached, the selection is discarded but the overlay still closes.
            if (AddRequested is not null)
                await AddRequested(selectedComponents, selectedNodes);

            AddingStatusText = "Done!";
        }
        catch (Exception ex)
        {
            AddingStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // Close runs whether adding succeeded or failed.
            _dispatcher.Invoke(Close);
        }
    }

    private void CancelOrClose()
    {
        // Bump the session version first so anything still in flight (a scan
        // that was just cancelled, or one that finished but whose callbacks
        // are queued) can no longer mutate the selection list.
        _scanVersion++;
        _cts?.Cancel();
        _progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
        IsRunning = false;
        Close();
    }

    private void Close()
    {
        IsOpen = false;
    }

    private void OnComponentFound(AudioComponentRegistration reg)
    {
        _dispatcher.Invoke(() =>
        {
            if (_disposed || !IsOpen) return;

            // The protocol that found this device registered it under its
            // network id — if that id is already a node on the canvas, the
            // device has been added before and must not be listed again.
            if (_existingNodeIds.Contains(reg.Id)) return;

            FoundCount++;
            StatusText = $"Found {FoundCount} component{(FoundCount == 1 ? "" : "s")} so far…";
            DetectedItems.Add(new DetectedItemViewModel(reg));
            HasDetectedItems = DetectedItems.Count > 0;
        });
    }

    private void OnNetworkNodeFound(ManualNodeModel node)
    {
        _dispatcher.Invoke(() =>
        {
            if (_disposed || !IsOpen) return;

            if (_existingNodeIds.Contains(node.Id)) return;

            FoundCount++;
            StatusText = $"Found {FoundCount} component{(FoundCount == 1 ? "" : "s")} so far…";

            DetectedItems.Add(new DetectedItemViewModel(node));
            HasDetectedItems = DetectedItems.Count > 0;
        });
    }

    /// <summary>
    /// How long to keep waiting for late results after the scan itself has
    /// returned, before moving on to the selection step.
    /// </summary>
    private static readonly TimeSpan TrailingDiscoveryGrace = TimeSpan.FromSeconds(2);

    public void Dispose()
    {
        // A second Dispose does nothing, so the timer is never disposed twice.
        if (_disposed) return;
        _disposed = true;
        _cts?.Cancel();
        _progressTimer.Dispose();
    }
}
