/*
 * Backs the workspace footer: license text and upgrade visibility, feedback prompt visibility,
 * plugin footer controls, an input hint and a periodic update check. License, plugin, feedback and
 * setting events reach the UI thread through Post and are ignored after Dispose. Start must be
 * called before the one-second timer runs and before the feedback prompt can become active. Prompt
 * activity follows whether the owner window is focused and not minimized. Dispose stops the timer,
 * deactivates the prompt and removes the service and window handlers.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Settings;
using ValsaNia.Features.LicenseManagement;
using ValsaNia.Features.UserFeedback.Services;
using ValsaNia.Mac.Controls.Behaviors;
using ValsaNia.Presentation;
namespace ValsaNia.Desktop.Presentation;

internal sealed class WorkspaceFooter : ObservableModel, IDisposable
{
    private readonly MainWindow owner;
    private readonly DesktopLicenseProvider license;
    private readonly IFooterComponentRegistry<Control> plugins;
    private readonly FeedbackPromptService prompt;
    private readonly JsonUserSettings settings;
    private readonly DispatcherTimer timer;
    private bool disposed;
    private bool started;
    /// <summary>
    /// updatePending asks the next timer tick to run one update check; Start and the two
    /// release-notification settings set it.
    /// </summary>
    private bool updatePending;
    private FooterInputHint? hint;
    public ObservableCollection<FooterComponentView> PluginComponents { get; } = new();

    public WorkspaceFooter(MainWindow owner, DesktopLicenseProvider license,
        IOperationFailureTracker failures, IFooterComponentRegistry<Control> plugins,
        FeedbackPromptService prompt, FeedbackPanelModel feedback,
        JsonUserSettings settings, UpdatesSettingsViewModel updates,
        Action<string> openSettings)
    {
        this.owner = owner; this.license = license;
        this.plugins = plugins; this.prompt = prompt; this.settings = settings;
        Updates = updates; Feedback = feedback;
        OpenLicense = new ActionCommand(() => openSettings("license"));
        // A failure to open the pricing page is reported to the failure tracker instead of
        // propagating out of the command.
        OpenUpgrade = new ActionCommand(async () => { try { await DesktopLinks.OpenAsync("https://valsania.example/pricing"); } catch { failures.ReportFailure("The pricing page could not be opened. Please try again."); } });
        OpenUpdates = new ActionCommand(() => openSettings("updates"));
        // Only Start starts the timer; each tick updates the feedback prompt and may run a pending
        // update check.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += OnTick; license.Changed += RefreshLicense;
        plugins.Changed += RefreshPlugins; prompt.VisibilityChanged += FeedbackChanged;
        settings.OnUserSettingChanged += SettingChanged;
        owner.Activated += ActiveChanged; owner.Deactivated += ActiveChanged;
        owner.PropertyChanged += OwnerChanged;
        // Fills PluginComponents from the registry's current components.
        RefreshPlugins();
    }

    public string LicenseText
    {
        get
        {
            // With no license, the status alone is shown; one license source shows the status with
            // the local end date, and every other source shows the licensee and the status.
            var current = license.GetCurrentLicense();
            if (current is null) return license.Status;
            return current.Source == LicenseSource.LemonSqueezy
                ? $"{license.Status} — ends {current.EndDateUtc?.ToLocalTime():d}"
                : $"Licensed to {current.LicensedTo} ({license.Status})";
        }
    }

    /// <summary>
    /// A null license gives false, because a null value does not match the pattern.
    /// </summary>
    public bool ShowUpgrade => license.GetCurrentLicense()?.Source is LicenseSource.Free
        or LicenseSource.LemonSqueezy;

    public bool FeedbackVisible => prompt.IsVisible;

    public FeedbackPanelModel Feedback { get; }

    public UpdatesSettingsViewModel Updates { get; }

    public FooterInputHint? Hint { get => hint; set { if (Set(ref hint, value)) Changed(nameof(HasHint)); } }

    public bool HasHint => Hint is not null;

    public System.Windows.Input.ICommand OpenLicense { get; }
    public System.Windows.Input.ICommand OpenUpgrade { get; }
    public System.Windows.Input.ICommand OpenUpdates { get; }

    public void Start()
    {
        if (disposed || started) return;
        // SetActive runs after started is set so the prompt can become active, and the direct tick
        // checks for updates without waiting a second.
        started = true; updatePending = true; SetActive(); timer.Start(); OnTick(this, EventArgs.Empty);
    }

    private void RefreshLicense() => Post(() =>
    {
        Changed(nameof(LicenseText));
        Changed(nameof(ShowUpgrade));
    });

    private void FeedbackChanged(object? sender, EventArgs args) =>
        Post(() => Changed(nameof(FeedbackVisible)));

    private void RefreshPlugins() => Post(() =>
    {
        var current = plugins.Components;
        // Vanished views are removed back to front so indices stay valid, then views are inserted
        // or moved to match the registry order. Example: [A, B, C] against [C, A] removes B,
        // giving [A, C], then moves C from index 1 to 0, giving [C, A].
        for (int index = PluginComponents.Count - 1; index >= 0; index--)
            if (!current.Contains(PluginComponents[index].View))
                PluginComponents.RemoveAt(index);
        for (int index = 0; index < current.Count; index++)
        {
            int existing = PluginComponents.ToList().FindIndex(
                component => component.View == current[index]);
            if (existing < 0) PluginComponents.Insert(index, new FooterComponentView(current[index]));
            else if (existing != index) PluginComponents.Move(existing, index);
        }
    });

    private void Post(Action action)
    {
        // On the UI thread the action runs inline; otherwise it is queued. Both paths skip it
        // after Dispose.
        if (Dispatcher.UIThread.CheckAccess()) { if (!disposed) action(); return; }
        Dispatcher.UIThread.Post(() => { if (!disposed) action(); });
    }

    private void SettingChanged(string name, string value)
    {
        // Only these two settings re-arm the update check; the flag is set on the UI thread, where
        // the timer reads it.
        if (name is "NotifyAlphaReleaseUpdateAvailable" or "NotifyBetaReleaseUpdateAvailable")
            Post(() => updatePending = true);
    }

    private async void OnTick(object? sender, EventArgs args)
    {
        prompt.Update();
        // Skips while a check is busy. The flag is cleared before the await, so later ticks do not
        // start a second check for the same request.
        if (!updatePending || Updates.Busy || disposed) return;
        updatePending = false;
        await Updates.CheckForUpdatesAsync();
    }

    private void ActiveChanged(object? sender, EventArgs args) => SetActive();

    private void OwnerChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == Window.WindowStateProperty) SetActive();
    }

    /// <summary>
    /// The prompt is active only after Start, while the window is focused and not minimized.
    /// </summary>
    private void SetActive() => prompt.SetActive(
        started && owner.IsActive && owner.WindowState != WindowState.Minimized);

    public void Dispose()
    {
        // Stopping the timer first means no further ticks update the prompt after it is set
        // inactive.
        disposed = true; timer.Stop(); prompt.SetActive(false);
        license.Changed -= RefreshLicense; plugins.Changed -= RefreshPlugins;
        prompt.VisibilityChanged -= FeedbackChanged;
        settings.OnUserSettingChanged -= SettingChanged;
        owner.Activated -= ActiveChanged; owner.Deactivated -= ActiveChanged;
        owner.PropertyChanged -= OwnerChanged;
    }
}

internal sealed record FooterComponentView(Control View);

/// <summary>
/// Exposes the tracker's recent failures directly. MarkAllRead forwards to the tracker's
/// MarkAllSeen.
/// </summary>
internal sealed class OperationIssuesModel : ObservableModel, IDisposable
{
    private readonly IOperationFailureTracker tracker; private bool disposed;

    public OperationIssuesModel(IOperationFailureTracker tracker)
    {
        this.tracker = tracker;
        MarkAllRead = new ActionCommand(tracker.MarkAllSeen);
        tracker.Changed += OnChanged;
    }

    public IReadOnlyList<OperationFailureRecord> Items => tracker.RecentFailures;
    public bool IsEmpty => Items.Count == 0;
    public System.Windows.Input.ICommand MarkAllRead { get; }
    /// <summary>
    /// Tracker changes are posted to the UI thread and raise a notification with a null property
    /// name unless the model has been disposed.
    /// </summary>
    private void OnChanged(object? sender, EventArgs args) => Dispatcher.UIThread.Post(() => { if (!disposed) Changed(null); });
    public void Dispose() { disposed = true; tracker.Changed -= OnChanged; }
}
