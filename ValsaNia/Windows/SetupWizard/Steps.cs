using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Controls;
using ValsaNia.Features.ApplicationFeatures.Services;
using ValsaNia.Features.FavoriteDevices.Controls.Settings;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using ValsaNia.Utilities;
using static ValsaNia.Features.SetupWizard.WizardUi;

namespace ValsaNia.Features.SetupWizard.Steps;

/// <summary>A wizard step that may always proceed and has nothing to do on entering or leaving, unless it says so.</summary>
internal abstract class WizardStepViewModel : BaseViewModel, IWizardStep
{
    public abstract string Title { get; }
    public abstract string Description { get; }
    public virtual string WelcomeStepDescription => Title;
    public virtual bool CanProceed => true;
    public virtual void OnEnter() { }
    public virtual Task<bool> ValidateBeforeLeave() => Task.FromResult(true);
    public virtual Task OnLeave() => Task.CompletedTask;
}

internal sealed class WelcomeStepViewModel : WizardStepViewModel
{
    public override string Title => "Welcome to HiFi Control";
    public override string Description => "This wizard sets up the program in a few steps:";
    public IReadOnlyList<string> StepItems { get; private set; } = [];

    public void InitializeStepItems(IEnumerable<IWizardStep> steps)
    {
        StepItems = steps.Where(step => step != this).Select(step => step.WelcomeStepDescription).ToArray();
        OnPropertyChanged(nameof(StepItems));
    }
}

internal sealed class ThemeSelectionStepViewModel(IThemeService themeService) : WizardStepViewModel
{
    public override string Title => "Theme";
    public override string Description => "Choose how the program looks.";
    public override string WelcomeStepDescription => "Choose a theme";
    public ThemeMode[] Themes { get; } = Enum.GetValues<ThemeMode>();

    public ThemeMode SelectedTheme
    {
        get => themeService.CurrentTheme;
        set { themeService.SetTheme(value); OnPropertyChanged(); }
    }
}

/// <summary>Starts the trial or activates a licence key through the ValsaNia.Features licence service.</summary>
internal sealed class LicenseStepViewModel : WizardStepViewModel
{
    private readonly ILicenseManagementService _licenses;
    private string _licenseKey = "";
    private string _status = "";

    public LicenseStepViewModel(LemonSqueezy lemonSqueezy, ILicenseManagementService licenses, IDevelopmentTools developmentTools)
    {
        _licenses = licenses;
        StartTrialCommand = new AsyncRelayCommand(() => RunAsync(licenses.StartTrialAsync), () => licenses.GetCurrentLicense() is null);
        ActivateKeyCommand = new AsyncRelayCommand(() => RunAsync(() => licenses.ActivateAsync(LicenseKey.Trim())), () => !string.IsNullOrWhiteSpace(LicenseKey));
    }

    public override string Title => "License";
    public override string Description => "Start a free 14-day Essentials trial, or enter a license key.";
    public override string WelcomeStepDescription => "Start a trial or enter a license key";
    public string LicenseKey { get => _licenseKey; set => SetField(ref _licenseKey, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public ICommand StartTrialCommand { get; }
    public ICommand ActivateKeyCommand { get; }

    public override void OnEnter() => Status = _licenses.GetCurrentLicense() is { } license ? $"Current license: {license.LicenseType.DisplayName}" : _licenses.Message;

    private async Task RunAsync(Func<Task> action)
    {
        await action();
        OnEnter();
        if (_licenses.GetCurrentLicense() is null && !string.IsNullOrEmpty(_licenses.Message))
            Status = _licenses.Message;
    }
}

/// <summary>Finds devices on the network and saves the chosen one as a favourite (AddFavoriteDeviceDialogViewModel).</summary>
internal sealed class DeviceDetectionStepViewModel(IFeatureManager featureManager, IEntitlementService entitlementService, IDispatcherService dispatcherService,
    IFavoriteDevicesService favoriteDevicesService, IProductInformationCatalog productInformationCatalog, IExternalUrlService externalUrlService,
    IUsageTelemetry usageTelemetry) : WizardStepViewModel
{
    public override string Title => "Devices";
    public override string Description => "HiFi Control searches your network. Choose a device and add it to your devices.";
    public override string WelcomeStepDescription => "Find your devices";
    public AddFavoriteDeviceDialogViewModel Devices { get; } =
        new(featureManager, entitlementService, dispatcherService, favoriteDevicesService, productInformationCatalog, usageTelemetry);

    public override void OnEnter() => Devices.StartDiscovery();

    public override Task OnLeave()
    {
        Devices.StopDiscovery();
        return Task.CompletedTask;
    }
}

internal sealed class WindowsStartupStepViewModel(IWindowsStartupService windowsStartupService) : WizardStepViewModel
{
    public override string Title => "Start with Windows";
    public override string Description => "HiFi Control can start when you sign in to Windows.";
    public override string WelcomeStepDescription => "Choose whether to start with Windows";

    public bool StartWithWindows
    {
        get => windowsStartupService.IsStartupEnabled;
        set { windowsStartupService.SetStartupEnabled(value); OnPropertyChanged(); }
    }
}

internal sealed class TermsOfServiceStepViewModel : WizardStepViewModel
{
    private bool _accepted;

    public TermsOfServiceStepViewModel(IExternalUrlService externalUrlService) =>
        OpenTermsCommand = new RelayCommand(_ => externalUrlService.OpenUrl("https://www.vendor.example/terms/"));

    public override string Title => "Terms of Service";
    public override string Description => "Please read and accept the Terms of Service.";
    public override string WelcomeStepDescription => "Accept the Terms of Service";
    public override bool CanProceed => Accepted;
    public bool Accepted { get => _accepted; set => SetField(ref _accepted, value); }
    public ICommand OpenTermsCommand { get; }
}

internal sealed class WelcomeStepControl : UserControl
{
    public WelcomeStepControl() => Content = Stack(List("StepItems"));
}

internal sealed class ThemeSelectionStepControl : UserControl
{
    public ThemeSelectionStepControl() =>
        Content = Stack(Bind(Bind(new ComboBox { MinWidth = 160, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }, ItemsControl.ItemsSourceProperty, "Themes"), System.Windows.Controls.Primitives.Selector.SelectedItemProperty, "SelectedTheme"));
}

internal sealed class LicenseStepControl : UserControl
{
    public LicenseStepControl() =>
        Content = Stack(Button("Start trial", "StartTrialCommand"), new TextBlock { Text = "License key" }, Input("LicenseKey"), Button("Activate", "ActivateKeyCommand"), Text("Status"));
}

internal sealed class DeviceDetectionStepControl : UserControl
{
    public DeviceDetectionStepControl() => Content = Bind(AddFavoriteDeviceDialog.CreatePanel(), DataContextProperty, "Devices");
}

internal sealed class WindowsStartupStepControl : UserControl
{
    public WindowsStartupStepControl() => Content = Stack(Check("Start HiFi Control when I sign in", "StartWithWindows"));
}

internal sealed class TermsOfServiceStepControl : UserControl
{
    public TermsOfServiceStepControl() => Content = Stack(Button("Read the Terms of Service", "OpenTermsCommand"), Check("I accept the Terms of Service", "Accepted"));
}
