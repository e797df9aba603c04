/*
 * Runs the first-run setup wizard and offers it again from a settings tab. Activation registers a
 * tab whose launcher control opens the wizard, and deactivation removes that tab by the same id.
 * Each launch builds a fresh wizard view model with six ordered steps and shows it as a modal
 * dialog. When the wizard raises its finished event, the completion flag is saved to user settings
 * and telemetry is sent. Only the startup launch checks the outcome after the dialog closes, and
 * it shuts the application down if the wizard was not finished or no license exists.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.ApplicationFeatures.Services;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using ValsaNia.Features.SetupWizard.Steps;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Features.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.SetupWizard;

internal partial class SetupWizardFeature : IFeature, ISetupWizardFeature
{
    public string DisplayName => "Setup Wizard";

    public SetupWizardFeature(
        IUserSettings userSettings,
        LemonSqueezy lemonSqueezy,
        ISettingsTabRegistry settingsTabRegistry,
        ILicenseManagementService licenseManagementService,
        IExternalUrlService externalUrlService,
        IThemeService themeService,
        IServiceProvider serviceProvider,
        IEntitlementService entitlementService,
        IDispatcherService dispatcherService,
        IFavoriteDevicesService favoriteDevicesService,
        IProductInformationCatalog productInformationCatalog,
        IWindowsStartupService windowsStartupService,
        IDevelopmentTools developmentTools,
        ILogger<SetupWizardFeature> logger,
        IUsageTelemetry usageTelemetry,
        IApplicationLifetimeService applicationLifetimeService)
    {
        _userSettings = userSettings;
        _lemonSqueezy = lemonSqueezy;
        _settingsTabRegistry = settingsTabRegistry;
        _licenseManagementService = licenseManagementService;
        _externalUrlService = externalUrlService;
        _themeService = themeService;
        // Use lazy resolution to avoid a circular dependency with the feature manager.
        // The service is resolved on first use.
        _featureManager = new Lazy<IFeatureManager>(() => serviceProvider.GetRequiredService<IFeatureManager>());
        _entitlementService = entitlementService;
        _dispatcherService = dispatcherService;
        _favoriteDevicesService = favoriteDevicesService;
        _productInformationCatalog = productInformationCatalog;
        _windowsStartupService = windowsStartupService;
        _developmentTools = developmentTools;
        _logger = logger;
        _usageTelemetry = usageTelemetry;
        _applicationLifetimeService = applicationLifetimeService;
    }

    public Task ActivateAsync()
    {
        // Register settings tab with an embedded launcher control
        var control = new SetupWizardSettingsControl();
        // The launcher goes through ShowWizard, so runs started from settings have the main window
        // as owner and never trigger the shutdown checks.
        control.LaunchWizardRequested += (_, _) => ShowWizard();

        var icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/setup-wizard.png"));
        // The tab is keyed by SettingTabId, which DeactivateAsync passes to UnregisterTab, so both
        // must use the same id.
        _settingsTabRegistry.RegisterTab(icon, "Setup Wizard", SettingTabId, 1000, control);

        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab(SettingTabId);
        return Task.CompletedTask;
    }

    public bool HasCompletedWizard()
    {
        var completed = _userSettings.GetValue(WizardCompletedSettingKey);
        // This is an exact, case-sensitive match: a missing value or "True" counts as not
        // completed.
        return completed == "true";
    }

    /// <summary>
    /// Shows the setup wizard dialog for manual launch (after startup).
    /// </summary>
    public void ShowWizard()
    {
        // Passing the main window as owner keeps the dialog in front of it, and isStartup false
        // skips the mandatory-step checks after it closes.
        ShowWizardInternal(Application.Current.MainWindow, isStartup: false);
    }

    /// <summary>
    /// Shows the setup wizard without an owner window (used during startup).
    /// </summary>
    public void ShowWizardWithoutOwner()
    {
        // At startup there may be no usable main window yet, so no owner is set; isStartup true
        // turns on the shutdown checks.
        ShowWizardInternal(null, isStartup: true);
    }

    private void ShowWizardInternal(Window? owner, bool isStartup)
    {
        // This is read before the dialog opens because MarkWizardCompleted sets the flag during
        // the run; the lambda captures this value, so the "first_setup_completed" event is sent
        // only for the run that started with the flag unset.
        var isFirstSetup = !HasCompletedWizard();
        if (isFirstSetup)
        {
            PricingTelemetry.TrackBaseline(_usageTelemetry, "first_setup_started", SettingTabId);
        }
        var viewModel = CreateWizardViewModel();

        var window = new SetupWizardWindow
        {
            DataContext = viewModel,
            Owner = owner
        };

        // The handler is attached before Start and ShowDialog so a finish raised while the modal
        // window is open still gets saved.
        viewModel.WizardFinished += (_, _) => MarkWizardCompleted(isFirstSetup);

        viewModel.Start();
        // ShowDialog blocks until the window closes, so the checks below see the view model's
        // final state.
        window.ShowDialog();

        // Only enforce mandatory steps during startup wizard (not re-runs from settings)
        if (!isStartup) return;

        // Enforce mandatory steps by checking results directly from the view model
        if (!viewModel.IsFinished)
        {
            // Terms step not completed: show a warning, then shut the application down
            MessageBox.Show(
                "You must accept the Terms of Service to use HiFi Control. The application will now close.",
                "Terms of Service Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // The else-if below is skipped here, so only one warning is shown.
            _applicationLifetimeService.Shutdown();
        }
        else if (_licenseManagementService.GetCurrentLicense() == null)
        {
            // License step not completed (no trial started, no license entered)
            MessageBox.Show(
                "A license is required to use ValsaNia. The application will now close.\n\nPlease restart the application and start the 14-day Essentials trial or enter a license key.",
                "License Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            _applicationLifetimeService.Shutdown();
        }
    }

    private SetupWizardViewModel CreateWizardViewModel()
    {
        // A new view model is built on each launch, so step state from an earlier run is not
        // carried over.
        var viewModel = new SetupWizardViewModel(_logger);

        // Create step ViewModels and register them with the wizard

        // 1. Welcome Step
        var welcomeViewModel = new WelcomeStepViewModel();
        var welcomeStep = new WelcomeStepControl { DataContext = welcomeViewModel };
        viewModel.AddStep(new WizardStepInfo(welcomeViewModel, welcomeStep));

        // 2. Theme Selection Step
        var themeViewModel = new ThemeSelectionStepViewModel(_themeService);
        var themeStep = new ThemeSelectionStepControl { DataContext = themeViewModel };
        viewModel.AddStep(new WizardStepInfo(themeViewModel, themeStep));

        // 3. License Step
        var licenseViewModel = new LicenseStepViewModel(_lemonSqueezy, _licenseManagementService, _developmentTools);
        var licenseStep = new LicenseStepControl { DataContext = licenseViewModel };
        viewModel.AddStep(new WizardStepInfo(licenseViewModel, licenseStep));

        // 4. Device Detection Step
        var deviceDetectionViewModel = new DeviceDetectionStepViewModel(
            _featureManager.Value, _entitlementService, _dispatcherService,
            _favoriteDevicesService, _productInformationCatalog, _externalUrlService, _usageTelemetry);
        var deviceDetectionStep = new DeviceDetectionStepControl { DataContext = deviceDetectionViewModel };
        viewModel.AddStep(new WizardStepInfo(deviceDetectionViewModel, deviceDetectionStep));

        // 5. Windows Startup Step
        var windowsStartupViewModel = new WindowsStartupStepViewModel(_windowsStartupService);
        var windowsStartupStep = new WindowsStartupStepControl { DataContext = windowsStartupViewModel };
        viewModel.AddStep(new WizardStepInfo(windowsStartupViewModel, windowsStartupStep));

        // 6. Terms of Service Step
        var tosViewModel = new TermsOfServiceStepViewModel(_externalUrlService);
        var tosStep = new TermsOfServiceStepControl { DataContext = tosViewModel };
        viewModel.AddStep(new WizardStepInfo(tosViewModel, tosStep));

        // Initialize the sidebar navigation
        welcomeViewModel.InitializeStepItems(viewModel.Steps.Select(s => s.ViewModel));

        return viewModel;
    }

    private void MarkWizardCompleted(bool isFirstSetup)
    {
        // Saving "true" is what makes HasCompletedWizard return true on later launches; the
        // lowercase value has to match that comparison exactly.
        _userSettings.SetValue(WizardCompletedSettingKey, "true");
        // This event is sent on every finished run, including re-runs from settings, unlike the
        // baseline event below.
        _usageTelemetry.Track(SettingTabId, "completed");
        if (isFirstSetup)
        {
            PricingTelemetry.TrackBaseline(_usageTelemetry, "first_setup_completed", SettingTabId);
        }
    }
}
