/*
 * Drives licence setup and management in settings, working on top of DesktopLicenseProvider. The
 * user picks one of three setup paths: a licence key, a trial or a beta evaluation.
 * ContinueSetupAsync starts the chosen trial or evaluation if needed and reports whether a
 * matching licence now exists. Provider Changed events are marshalled through the dispatcher to
 * refresh all properties and commands. The disabled-reason strings are built from the same busy,
 * activation and availability checks as the commands. Dispose detaches from the provider, and
 * updates that arrive after that are ignored.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Features.LicenseManagement;
using ValsaNia.Desktop.Platform;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Desktop.Settings;

internal sealed class LicenseEntryViewModel : SettingsViewModel, IDisposable
{
    private readonly DesktopLicenseProvider license;
    private readonly IDispatcherService dispatcher;
    bool disposed;
    string key = "";
    SetupOption setupOption;

    public LicenseEntryViewModel(DesktopLicenseProvider license, IDispatcherService dispatcher)
    {
        this.license = license;
        this.dispatcher = dispatcher;
        // The initial choice mirrors the source of the current licence, or None when there is no
        // licence or its source is not listed.
        setupOption = license.GetCurrentLicense()?.Source switch
        {
            LicenseSource.Trial => SetupOption.Trial,
            LicenseSource.BetaEvaluation => SetupOption.BetaEvaluation,
            LicenseSource.LemonSqueezy => SetupOption.Key,
            _ => SetupOption.None
        };
        ActivateLicense = Command(async () =>
        {
            var entered = LicenseKey;
            // The field is cleared before activation starts, so the entered key does not stay in
            // the view model while the provider works.
            LicenseKey = "";
            await Task.Run(() => license.ActivateAsync(entered));
            Message = license.Message;
        }, () => !license.Busy && !license.HasActivation && !string.IsNullOrWhiteSpace(key));
        CheckLicense = Command(() => Task.Run(license.RestoreAsync), () => !license.Busy);
        ReleaseLicense = Command(() => Task.Run(license.DeactivateAsync), () => license.HasActivation && !license.Busy);
        ViewPricing = Command(() => DesktopLinks.OpenAsync("https://vendor.example/pricing"));
        StartTrial = Command(() => Task.Run(license.StartTrialAsync), () => CanStartTrial && !license.Busy);
        license.Changed += OnLicenseChanged;
        // LicenseBusy and most derived properties depend on Busy, so a change to Busy re-raises
        // every property.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Busy))
                Changed(null);
        };
    }

    public string LicenseKey
    {
        get => key;
        set
        {
            // Only a real change re-raises the activation hint and re-checks ActivateLicense,
            // whose CanExecute depends on the key being non-blank.
            if (Set(ref key, value))
            {
                Changed(nameof(ActivateDisabledReason));
                RefreshCommands();
            }
        }
    }

    public string LicenseStatus => license.Status;
    public string LicenseMessage => license.Message;
    public string LicenseKeyHint => license.KeyHint;
    public bool CanStartTrial => license.CanStartTrial && !LicenseBusy;
    public bool CanSelectTrial => !LicenseBusy && (license.CanStartTrial || license.GetCurrentLicense()?.Source == LicenseSource.Trial);
    public string TrialDisabledReason => !LicenseBusy ? license.TrialDisabledReason : "Please wait until the licence operation has finished.";
    public bool OffersBetaEvaluation => license.OffersBetaEvaluation;
    public bool CanStartBetaEvaluation => license.CanStartBetaEvaluation && !LicenseBusy;
    public bool CanSelectBetaEvaluation => !LicenseBusy && (license.CanStartBetaEvaluation || license.GetCurrentLicense()?.Source == LicenseSource.BetaEvaluation);
    public string BetaEvaluationDisabledReason => OffersBetaEvaluation
        ? (!LicenseBusy ? license.BetaEvaluationDisabledReason : "Please wait until the licence operation has finished.")
        : "";
    /// <summary>
    /// Busy gives the wait text, an existing activation gives the release text, a blank key gives
    /// the enter-key text, and otherwise the result is empty.
    /// </summary>
    public string ActivateDisabledReason => !LicenseBusy
        ? (!license.HasActivation ? string.IsNullOrWhiteSpace(key) ? "Enter a licence key to enable activation." : "" : "Release the existing activation before activating a different licence key.")
        : "Please wait until the licence check has finished.";
    public bool IsKeySelected { get => setupOption == SetupOption.Key; set => SelectSetupOption(SetupOption.Key, value); }
    public bool IsTrialSelected { get => setupOption == SetupOption.Trial; set => SelectSetupOption(SetupOption.Trial, value); }
    public bool IsBetaEvaluationSelected { get => setupOption == SetupOption.BetaEvaluation; set => SelectSetupOption(SetupOption.BetaEvaluation, value); }
    /// <summary>
    /// For Key, setup can continue only once the current licence comes from LemonSqueezy. For None,
    /// any current licence is enough.
    /// </summary>
    public bool CanContinueSetup => !LicenseBusy && (setupOption switch
    {
        SetupOption.Trial => CanStartTrial || license.GetCurrentLicense()?.Source == LicenseSource.Trial,
        SetupOption.BetaEvaluation => CanStartBetaEvaluation || license.GetCurrentLicense()?.Source == LicenseSource.BetaEvaluation,
        SetupOption.Key => license.GetCurrentLicense()?.Source == LicenseSource.LemonSqueezy,
        _ => license.GetCurrentLicense() is not null
    });
    public string ContinueDisabledReason => LicenseBusy
        ? "Please wait until the licence operation has finished."
        : CanContinueSetup ? "" : IsKeySelected ? "Activate a valid licence key before continuing." : "Choose an available licence option to continue.";

    private void SelectSetupOption(SetupOption option, bool selected)
    {
        // Changes are ignored while busy, and selecting a trial or evaluation that cannot be
        // selected is ignored too.
        if (LicenseBusy || (selected && ((option == SetupOption.Trial && !CanSelectTrial) || (option == SetupOption.BetaEvaluation && !CanSelectBetaEvaluation))))
            return;
        // Clearing the option that is currently chosen falls back to None, while clearing a
        // different option keeps the current one; with Trial chosen, setting IsKeySelected false
        // leaves Trial unchanged.
        var next = selected ? option : setupOption == option ? SetupOption.None : setupOption;
        if (setupOption == next)
            return;
        setupOption = next;
        Changed(null);
    }

    public async Task<bool> ContinueSetupAsync()
    {
        if (!CanContinueSetup)
            return false;
        var ready = false;
        await Run(async () =>
        {
            // A trial or evaluation is started only if the provider still allows it, so an option
            // that is already active is just checked.
            if (IsTrialSelected && license.CanStartTrial)
                await Task.Run(license.StartTrialAsync);
            else if (IsBetaEvaluationSelected && license.CanStartBetaEvaluation)
                await Task.Run(license.StartBetaEvaluationAsync);
            // Key and None both count as ready whenever any current licence exists.
            ready = setupOption switch
            {
                SetupOption.Trial => license.GetCurrentLicense()?.Source == LicenseSource.Trial,
                SetupOption.BetaEvaluation => license.GetCurrentLicense()?.Source == LicenseSource.BetaEvaluation,
                _ => license.GetCurrentLicense() is not null
            };
            if (!ready) Message = license.Message;
        });
        return ready;
    }
    public bool HasActivation => license.HasActivation;
    public bool LicenseBusy => Busy || license.Busy;
    public ICommand ActivateLicense { get; }
    public ICommand CheckLicense { get; }
    public ICommand ReleaseLicense { get; }
    public ICommand StartTrial { get; }
    public ICommand ViewPricing { get; }

    /// <summary>
    /// Provider events can come from worker threads, so the refresh runs through the dispatcher and
    /// is skipped once Dispose has set disposed.
    /// </summary>
    private void OnLicenseChanged() => dispatcher.InvokeAsync(() =>
    {
        if (disposed)
            return;
        Changed(null);
        RefreshCommands();
    });

    private enum SetupOption
    {
        None,
        Key,
        Trial,
        BetaEvaluation
    }

    /// <summary>
    /// Clears the key field as well, so the entered text is not kept after disposal.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        license.Changed -= OnLicenseChanged;
        key = "";
    }
}
