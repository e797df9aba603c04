/*
 * Runs the setup wizard and makes it reachable from the settings window. Activation adds a
 * settings tab whose control raises a launch request, which opens the wizard owned by the main
 * window; startup code can instead open it with no owner. Each showing builds a fresh view model
 * with six steps in a fixed order and shows it modally. When WizardFinished is raised, a completed
 * flag is stored in user settings and telemetry is recorded. On the startup path, closing the
 * wizard unfinished or finishing without a current license shuts the application down.
 */
using System.Linq;
using System.Windows;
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
using ValsaNia.Features.Settings;
using ValsaNia.Features.SetupWizard.Steps;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Features.Settings.Services;
using System;
using System.Threading.Tasks;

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
        // The feature manager is not looked up here; the service provider is asked for it only
        // when CreateWizardViewModel first reads Value, and the Lazy keeps that instance for later
        // wizards.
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
        SetupWizardSettingsControl setupWizardControl = new();
        // A launch request from the tab goes to ShowWizard, so a wizard opened from settings has
        // the main window as owner and never reaches the startup shutdown checks.
        setupWizardControl.LaunchWizardRequested += OnLaunchWizardRequested;

        var icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Resources/Icons/setup-wizard.png"));

        // SettingTabId is also used to remove this tab in DeactivateAsync and as the telemetry
        // name when the wizard completes.
        _settingsTabRegistry.RegisterTab(icon, "Setup Wizard", SettingTabId, 1000, setupWizardControl);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab(SettingTabId);
        return Task.CompletedTask;
    }

    public bool HasCompletedWizard()
    {
        string? value = _userSettings.GetValue(WizardCompletedSettingKey);
        // Only the exact string "true" counts as completed; a missing key (null) or any other
        // value returns false.
        return value == "true";
    }

    /// <summary>
    /// Shows the wizard with the main window as owner.
    /// </summary>
    public void ShowWizard()
    {
        ShowWizardInternal(Application.Current.MainWindow, isStartup: false);
    }

    /// <summary>
    /// Shows the wizard during startup without an owner window.
    /// Handles forced shutdown if user doesn't complete or has no license.
    /// </summary>
    public void ShowWizardWithoutOwner()
    {
        ShowWizardInternal(null, isStartup: true);
    }

    private void ShowWizardInternal(Window? owner, bool isStartup)
    {
        var wizardViewModel = CreateWizardViewModel();
        var window = new SetupWizardWindow { DataContext = wizardViewModel, Owner = owner };

        // The handler is attached before Start and before the modal window opens, so a finish
        // during the dialog reaches MarkWizardCompleted.
        wizardViewModel.WizardFinished += OnWizardFinished;
        wizardViewModel.Start();

        // ShowDialog blocks until the window closes, so the checks below see the wizard's final
        // state.
        window.ShowDialog();

        // Outside startup the outcome is ignored, and the application keeps running whether or not
        // the wizard was finished.
        if (!isStartup)
        {
            return;
        }

        // IsFinished false means the window was closed before the wizard finished. The message
        // treats this as the terms of service, the last step, not being accepted.
        if (!wizardViewModel.IsFinished)
        {
            MessageBox.Show(
                "You must accept the Terms of Service to use HiFi Control. The application will now close.",
                "Terms of Service Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            _applicationLifetimeService.Shutdown();
        }
        else if (_licenseManagementService.GetCurrentLicense() == null)
        {
            MessageBox.Show(
                "A license is required to use ValsaNia. The application will now close.\n\n" +
                "Please restart the application and configure a license or select the Free version.",
                "License Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            _applicationLifetimeService.Shutdown();
        }
    }

    private SetupWizardViewModel CreateWizardViewModel()
    {
        // Steps are added in this order: welcome, theme, license, device detection, Windows
        // startup, terms of service.
        var wizardViewModel = new SetupWizardViewModel(_logger);

        var welcomeStepViewModel = new WelcomeStepViewModel();
        var welcomeStepControl = new WelcomeStepControl { DataContext = welcomeStepViewModel };
        wizardViewModel.AddStep(new WizardStepInfo(welcomeStepViewModel, welcomeStepControl));

        var themeSelectionStepViewModel = new ThemeSelectionStepViewModel(_themeService);
        var themeSelectionStepControl = new ThemeSelectionStepControl { DataContext = themeSelectionStepViewModel };
        wizardViewModel.AddStep(new WizardStepInfo(themeSelectionStepViewModel, themeSelectionStepControl));

        var licenseStepViewModel = new LicenseStepViewModel(_lemonSqueezy, _licenseManagementService, _externalUrlService, _developmentTools);
        var licenseStepControl = new LicenseStepControl { DataContext = licenseStepViewModel };
        wizardViewModel.AddStep(new WizardStepInfo(licenseStepViewModel, licenseStepControl));

        // Reading _featureManager.Value here triggers the deferred service lookup when the first
        // wizard is built.
        var deviceDetectionStepViewModel = new DeviceDetectionStepViewModel(
            featureManager: _featureManager.Value,
            entitlementService: _entitlementService,
            dispatcherService: _dispatcherService,
            favoriteDevicesService: _favoriteDevicesService,
            productInformationCatalog: _productInformationCatalog,
            externalUrlService: _externalUrlService,
            usageTelemetry: _usageTelemetry);
        var deviceDetectionStepControl = new DeviceDetectionStepControl { DataContext = deviceDetectionStepViewModel };
        wizardViewModel.AddStep(new WizardStepInfo(deviceDetectionStepViewModel, deviceDetectionStepControl));

        var windowsStartupStepViewModel = new WindowsStartupStepViewModel(_windowsStartupService);
        var windowsStartupStepControl = new WindowsStartupStepControl { DataContext = windowsStartupStepViewModel };
        wizardViewModel.AddStep(new WizardStepInfo(windowsStartupStepViewModel, windowsStartupStepControl));

        var termsOfServiceStepViewModel = new TermsOfServiceStepViewModel(_externalUrlService);
        var termsOfServiceStepControl = new TermsOfServiceStepControl { DataContext = termsOfServiceStepViewModel };
        wizardViewModel.AddStep(new WizardStepInfo(termsOfServiceStepViewModel, termsOfServiceStepControl));

        // This call must come after the last AddStep, so that the sequence handed to the welcome
        // step covers all six steps, the welcome step included.
        welcomeStepViewModel.InitializeStepItems(
            wizardViewModel.Steps.Select(s => s.ViewModel));

        return wizardViewModel;
    }

    private void OnLaunchWizardRequested(object? sender, EventArgs e)
    {
        ShowWizard();
    }

    private void OnWizardFinished(object? sender, EventArgs e)
    {
        MarkWizardCompleted();
    }

    private void MarkWizardCompleted()
    {
        // Stores the same "true" string that HasCompletedWizard checks for, then tracks a
        // "completed" event under SettingTabId.
        _userSettings.SetValue(WizardCompletedSettingKey, "true");
        _usageTelemetry.Track(SettingTabId, "completed");
    }
}
