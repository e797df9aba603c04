using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public enum AutoDetectWizardStep
{
    /// <summary>Scanning the network and reviewing progress, streaming results as they're found.</summary>
    Detecting,

    /// <summary>Scan finished — let the user choose which discovered components to add.</summary>
    Selecting,

    /// <summary>Adding the chosen components to the canvas.</summary>
    Adding
}

/// <summary>
///     View model for the Auto Detect wizard: scans for audio components on the network, streams every
///     discovery the moment it's found, then hands the chosen components off to be added to the canvas.
/// </summary>
public sealed class AutoDetectViewModel : BaseViewModel
{
    private readonly IAutoDetectService _service;
    private readonly IDispatcherService _dispatcher;
    private readonly DispatcherTimer _progressTimer;
    private CancellationTokenSource? _cts;
    private bool _isOpen;
    private AutoDetectWizardStep _step;
    private bool _isRunning;
    private string _statusText = string.Empty;
    private int _foundCount;
    private bool _hasDetectedItems;
    private string _addingStatusText = "Adding components to System Overview…";

    private HashSet<string> _existingNodeIds = [];

    /// <summary>
    ///     Invoked when the user confirms which discovered components to add. Parameters: the selected audio
    ///     component registrations, then the selected network nodes. The VM closes itself after awaiting
    ///     this handler.
    /// </summary>
    public Func<IReadOnlyList<AudioComponentRegistration>,
        IReadOnlyList<ManualNodeModel>, Task>? AddRequested;

    internal AutoDetectViewModel(IAutoDetectService service, IDispatcherService dispatcher)
    {
        _service = service;
        _dispatcher = dispatcher;

        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _progressTimer.Tick += OnProgressTimerTick;

        StopCommand = new RelayCommand(_ => StopDetection(), _ => IsRunning);
        SelectAllCommand = new RelayCommand(_ => SetAllSelected(true));
        DeselectAllCommand = new RelayCommand(_ => SetAllSelected(false));
        AddToCanvasCommand = new RelayCommand(_ => StartAdding());
        BackCommand = new RelayCommand(_ => GoBack());
        CancelCommand = new RelayCommand(_ => CancelOrClose(), _ => !IsAddingStep);
    }

    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }

    public AutoDetectWizardStep Step
    {
        get => _step;
        private set
        {
            if (!SetField(ref _step, value))
                return;
            OnPropertyChanged(nameof(IsDetectingStep));
            OnPropertyChanged(nameof(IsSelectingStep));
            OnPropertyChanged(nameof(IsAddingStep));
        }
    }

    public bool IsDetectingStep => Step == AutoDetectWizardStep.Detecting;

    public bool IsSelectingStep => Step == AutoDetectWizardStep.Selecting;

    public bool IsAddingStep => Step == AutoDetectWizardStep.Adding;

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetField(ref _isRunning, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public int FoundCount
    {
        get => _foundCount;
        private set => SetField(ref _foundCount, value);
    }

    public bool HasDetectedItems
    {
        get => _hasDetectedItems;
        private set => SetField(ref _hasDetectedItems, value);
    }

    public ObservableCollection<DetectorProgressViewModel> Detectors { get; } = [];

    public ObservableCollection<DetectedItemViewModel> DetectedItems { get; } = [];

    public string AddingStatusText
    {
        get => _addingStatusText;
        private set => SetField(ref _addingStatusText, value);
    }

    public ICommand StopCommand { get; }

    public ICommand SelectAllCommand { get; }

    public ICommand DeselectAllCommand { get; }

    public ICommand AddToCanvasCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    ///     Opens the wizard. <paramref name="existingNodeIds"/> is the set of devices already on the canvas —
    ///     discoveries matching any of them are skipped entirely (not shown, not counted).
    /// </summary>
    public void Open(IEnumerable<string>? existingNodeIds = null)
    {
        // A null set means nothing is filtered; ToHashSet also collapses duplicate ids.
        _existingNodeIds = existingNodeIds?.ToHashSet() ?? new HashSet<string>();
        DetectedItems.Clear();
        Detectors.Clear();
        HasDetectedItems = false;
        FoundCount = 0;
        // Setting Step before IsOpen means the view first appears on the detecting step, not on a
        // stale selecting or adding step.
        Step = AutoDetectWizardStep.Detecting;
        IsOpen = true;

        StartDetection();
    }

    /// <summary>
    /// Async void, so every exception must be caught here; the finally block always moves the
    /// wizard to the selecting step, even after a stop or a failure.
    /// </summary>
    private async void StartDetection()
    {
        // Guards against a second concurrent scan; the finally below clears IsRunning only after
        // the first one ends.
        if (IsRunning)
            return;

        IsRunning = true;
        FoundCount = 0;
        StatusText = "Scanning for devices on your network…";
        Detectors.Clear();
        _progressTimer.Start();
        // A new source per run, because the previous one is disposed and nulled in the finally
        // block.
        _cts = new CancellationTokenSource();

        try
        {
            await _service.ScanOnlyAsync(
                OnComponentFound,
                OnNetworkNodeFound,
                _cts.Token,
                OnDetectorStarted,
                OnDetectorCompleted);

            // Hold the "scanning" state open briefly so late discoveries still stream in.
            _dispatcher.Invoke(() => StatusText = "Finishing up…");
            // The grace delay shares the scan token, so Stop during "Finishing up…" also lands in
            // the cancellation branch.
            await Task.Delay(TrailingDiscoveryGrace, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Scan stopped";
        }
        catch (Exception ex)
        {
            StatusText = $"Scan failed: {ex.Message}";
        }
        finally
        {
            // Disposed before the UI work is marshalled; StopDetection and CancelOrClose use ?. so
            // a late click after this point does nothing.
            _cts?.Dispose();
            _cts = null;
            _dispatcher.Invoke(() =>
            {
                _progressTimer.Stop();
                IsRunning = false;

                // Only replaces the text when no stop or failure message was set; "Stopping scan…"
                // or "Scan failed" are kept as they are.
                if (StatusText.StartsWith("Scanning") || StatusText == "Finishing up…")
                {
                    StatusText = FoundCount == 0
                        ? "No new components found"
                        : $"Scan complete — {FoundCount} component{(FoundCount == 1 ? "" : "s")} found";
                }

                GoToSelectionStep();
            });
        }
    }

    /// <summary>
    /// Runs on the UI thread every 100 ms and refreshes the time-based progress estimate of every
    /// unfinished detector.
    /// </summary>
    private void OnProgressTimerTick(object? sender, EventArgs e)
    {
        foreach (var detector in Detectors)
            detector.Tick();
    }

    private void OnDetectorStarted(DetectorProgressInfo info) =>
        _dispatcher.Invoke(() => Detectors.Add(new DetectorProgressViewModel(info)));

    /// <summary>
    /// Only the first detector with a matching id is completed; an unknown id is ignored.
    /// </summary>
    private void OnDetectorCompleted(string detectorId) =>
        _dispatcher.Invoke(() =>
        {
            foreach (var detector in Detectors)
            {
                if (detector.Id == detectorId)
                {
                    detector.Complete();
                    break;
                }
            }
        });

    private void StopDetection()
    {
        // Does not stop at once; the scan ends through the OperationCanceledException branch,
        // which then sets "Scan stopped".
        _cts?.Cancel();
        StatusText = "Stopping scan…";
    }

    /// <summary>
    ///     Detection has finished (found something or not) — moves on to the selection step.
    /// </summary>
    private void GoToSelectionStep()
    {
        HasDetectedItems = DetectedItems.Count > 0;
        Step = AutoDetectWizardStep.Selecting;
    }

    /// <summary>Back to the (empty, freshly reset) scanning step.</summary>
    private void GoBack()
    {
        // Also clears the items that were found, so a fresh scan starts from empty. Existing node
        // ids are kept from the last Open.
        DetectedItems.Clear();
        HasDetectedItems = false;
        FoundCount = 0;
        StatusText = string.Empty;
        Step = AutoDetectWizardStep.Detecting;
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

        // The null-forgiving operator holds because IsAudioComponent is true exactly when the
        // registration is set; the other items always carry a ManualNode.
        var selectedRegistrations = DetectedItems
            .Where(i => i.IsSelected && i.IsAudioComponent)
            .Select(i => i.AudioComponentRegistration!).ToList();
        var selectedManualNodes = DetectedItems
            .Where(i => i.IsSelected && !i.IsAudioComponent)
            .Select(i => i.ManualNode!).ToList();

        try
        {
            // With no handler attached, the selection is dropped and the wizard still closes.
            if (AddRequested is not null)
                await AddRequested(selectedRegistrations, selectedManualNodes);

            AddingStatusText = "Done!";
        }
        catch (Exception ex)
        {
            AddingStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // Closes even after an error, so the "Error:" text shows only for as long as the view
            // keeps it visible.
            _dispatcher.Invoke(Close);
        }
    }

    /// <summary>Cancel (from the scanning step) or plain escape — either way, nothing gets added.</summary>
    private void CancelOrClose()
    {
        // Also used after the scan has ended; _cts is null by then, so this just closes.
        _cts?.Cancel();
        Close();
    }

    private void Close() => IsOpen = false;

    /// <summary>
    /// Detectors may call this from any thread; the list and the count are only changed through the
    /// dispatcher.
    /// </summary>
    private void OnComponentFound(AudioComponentRegistration reg)
    {
        _dispatcher.Invoke(() =>
        {
            // Never re-prompt for something already on the canvas — skip silently, not even in the count.
            if (_existingNodeIds.Contains(reg.Id))
                return;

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
            if (_existingNodeIds.Contains(node.Id))
                return;

            // Network nodes count toward the same total as audio components, so FoundCount equals
            // the number of DetectedItems.
            FoundCount++;
            StatusText = $"Found {FoundCount} component{(FoundCount == 1 ? "" : "s")} so far…";
            DetectedItems.Add(new DetectedItemViewModel(node));
            HasDetectedItems = DetectedItems.Count > 0;
        });
    }

    /// <summary>
    ///     Window after the scan ends during which late-arriving discoveries are still welcome to stream in.
    /// </summary>
    private static readonly TimeSpan TrailingDiscoveryGrace = TimeSpan.FromSeconds(2);
}
