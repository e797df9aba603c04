/*
 * Checks a package catalog for a newer build and installs it on exit. A check passes the process
 * architecture, current version and the alpha/beta channel preferences to the catalog and ignores
 * the answer if those preferences changed or the model was disposed meanwhile. Installing prepares
 * a candidate with progress reporting, then hands it off to run on exit and quits. Both operations
 * share one replaceable cancellation source; the installing flag marks the point after which
 * Cancel does nothing, and Dispose cancels whatever operation is running.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Presentation;

namespace ValsaNia.Desktop.Settings;

internal sealed class UpdatesSettingsViewModel : SettingsViewModel, IDisposable
{
    private readonly IUserSettings settings;
    private readonly PlatformUpdateCatalog catalog;
    private readonly IDesktopUpdateInstaller installer;
    private readonly Action quit;
    private readonly Func<bool> canClose;
    private readonly MacDistributionPolicy distribution;
    /// <summary>
    /// Replaced by each check or install; Cancel and Dispose cancel whichever source is current.
    /// </summary>
    private CancellationTokenSource? operation;
    private PlatformUpdate? update;
    /// <summary>
    /// True from the start of the hand-off, unless that hand-off fails; it disables Check,
    /// UpdateAndRestart and Cancel.
    /// </summary>
    private bool installing;
    private double progress;
    private bool disposed;

    public UpdatesSettingsViewModel(IUserSettings settings, PlatformUpdateCatalog catalog,
        IDesktopUpdateInstaller installer, Action quit, Func<bool> canClose,
        MacDistributionPolicy? distribution = null)
    {
        this.settings = settings;
        this.catalog = catalog;
        this.installer = installer;
        this.quit = quit;
        this.canClose = canClose;
        this.distribution = distribution ?? MacDistributionPolicy.Current;
        Check = Command(CheckAsync, () => !disposed && DirectUpdatesAvailable && !installing);
        UpdateAndRestart = Command(UpdateAndRestartAsync, () => CanInstallUpdates && !installing && update is not null);
        // Once installing is true, Cancel does nothing.
        Cancel = new ActionCommand(() => { if (!installing) operation?.Cancel(); });
    }

    /// <summary>
    /// Build metadata after '+' is dropped, so "2.1.0+abc" becomes "2.1.0".
    /// </summary>
    public string CurrentVersion => typeof(App).Assembly
        .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
        .Cast<AssemblyInformationalVersionAttribute>()
        .First().InformationalVersion.Split('+')[0];
    public string UpdateTitle => update?.Title ?? "Keep HiFi Control up to date";
    public string UpdateDeadline => DesktopBuildExpiration.UpdateDeadline;
    public bool DirectUpdatesAvailable => distribution.AllowsUpdates;
    public bool CanInstallUpdates => DirectUpdatesAvailable && installer.SupportsInstallation;
    /// <summary>
    /// The install notice appears on every platform except macOS.
    /// </summary>
    public bool ShowInstallPlatformNotice => DirectUpdatesAvailable && !System.OperatingSystem.IsMacOS();
    public string UpdateDescription => DirectUpdatesAvailable
        ? update?.Description ?? "Check for a Mac update. Your devices, presets and licence are kept when you update."
        : "This copy of HiFi Control receives updates through the App Store.";
    public bool HasUpdate => update is not null;
    public string FooterText => update is null ? "" : "New version available: " + update.Version;
    public async Task CheckForUpdatesAsync()
    {
        if (!disposed && !installing && DirectUpdatesAvailable) await Run(CheckAsync);
    }
    public bool CanCancel => !installing;
    public double Progress { get => progress; private set => Set(ref progress, value); }

    public bool IncludeBeta
    {
        // Stored as bool.ToString() text, so only "True" reads as true; a missing or other value
        // reads as false.
        get => settings.GetValue("NotifyBetaReleaseUpdateAvailable") == "True";
        set => SavePreference("NotifyBetaReleaseUpdateAvailable", value);
    }

    public bool IncludeAlpha
    {
        get => settings.GetValue("NotifyAlphaReleaseUpdateAvailable") == "True";
        set => SavePreference("NotifyAlphaReleaseUpdateAvailable", value);
    }

    private void SavePreference(string key, bool value)
    {
        // Preference changes are ignored when the distribution policy does not allow direct
        // updates.
        if (!DirectUpdatesAvailable) return;
        try
        {
            settings.SetValue(key, value.ToString());
            // A previously found update is dropped because it was chosen under the old channels;
            // Changed(null) refreshes every bound property.
            update = null;
            Message = "Saved. Check for updates to use this preference.";
            Changed(null);
            RefreshCommands();
        }
        catch { Message = "The update preference could not be saved."; Changed(null); }
    }

    private async Task CheckAsync()
    {
        distribution.EnsureCanUpdate();
        operation?.Dispose();
        // Each check gets its own 30-second timeout.
        operation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Message = "Checking for updates...";
        update = null;
        Changed(null);
        // Preferences are captured before the await so the result can be checked against them
        // afterwards.
        var alpha = IncludeAlpha;
        var beta = IncludeBeta;
        // Arm64 processes ask for "osx-arm64"; every other architecture asks for "osx-x64".
        var found = await catalog.FindUpdateAsync(RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "osx-arm64" : "osx-x64",
            CurrentVersion, alpha, beta, operation.Token);
        // A result for channels the user has since changed, or arriving after Dispose, is
        // discarded.
        if (disposed || alpha != IncludeAlpha || beta != IncludeBeta) return;
        update = found;
        Message = update is null
            ? "No newer Mac package is available for your selected release channels."
            : "Version " + update.Version + " is available.";
        Changed(null);
    }

    private async Task UpdateAndRestartAsync()
    {
        // Checked before downloading and again after, since unsaved settings changes may appear
        // during the download.
        EnsureCanClose();
        operation?.Dispose();
        // The whole download and verification gets a 15-minute timeout.
        operation = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        var token = operation.Token;
        Progress = 0;
        Message = "Downloading and verifying the update...";
        string? candidate = null;
        var handedOff = false;
        try
        {
            candidate = await installer.PrepareAsync(update!, new Progress<double>(value => Progress = value), token);
            // A cancellation requested just as preparation finished still stops the install here.
            token.ThrowIfCancellationRequested();
            // Returning here still runs the finally block, which discards the candidate.
            if (disposed) return;
            EnsureCanClose();

            // Cancellation ends here.
            installing = true;
            Message = "Installing the update and restarting...";
            Changed(nameof(CanCancel));
            await installer.InstallOnExitAsync(candidate);
            handedOff = true;
            // The app quits only after the hand-off succeeds and only if the model is still alive.
            if (!disposed) quit();
        }
        finally
        {
            // Every exit before a successful hand-off, including failure or cancellation, discards
            // the candidate (possibly null) and clears installing.
            if (!handedOff)
            {
                installer.Discard(candidate);
                installing = false;
            }
            Changed(nameof(CanCancel));
        }
    }

    private void EnsureCanClose()
    {
        if (!canClose()) throw new InvalidOperationException("Save or discard your Settings changes before installing the update.");
    }

    public System.Windows.Input.ICommand Check { get; }
    public System.Windows.Input.ICommand UpdateAndRestart { get; }
    public System.Windows.Input.ICommand Cancel { get; }
    public void Dispose()
    {
        // Safe to call repeatedly; the source is detached before it is cancelled and disposed.
        if (disposed) return;
        disposed = true;
        var active = operation;
        operation = null;
        active?.Cancel();
        active?.Dispose();
    }
}
