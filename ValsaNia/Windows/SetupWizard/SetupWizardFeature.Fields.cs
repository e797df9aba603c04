using Microsoft.Extensions.Logging;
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
using ValsaNia.Features.Settings.Services;

namespace ValsaNia.Features.SetupWizard;

/// <summary>
/// The part of SetupWizardFeature holding its fields (the first commit's SetupWizardFeature.cs sets and reads them
/// but has none). The completion key is the one the desktop's wizard stores.
/// </summary>
internal partial class SetupWizardFeature
{
    private const string SettingTabId = "setup-wizard";
    private const string WizardCompletedSettingKey = "SetupWizardCompleted";

    private readonly IUserSettings _userSettings;
    private readonly LemonSqueezy _lemonSqueezy;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    private readonly ILicenseManagementService _licenseManagementService;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IThemeService _themeService;
    private readonly Lazy<IFeatureManager> _featureManager;
    private readonly IEntitlementService _entitlementService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IProductInformationCatalog _productInformationCatalog;
    private readonly IWindowsStartupService _windowsStartupService;
    private readonly IDevelopmentTools _developmentTools;
    private readonly ILogger<SetupWizardFeature> _logger;
    private readonly IUsageTelemetry _usageTelemetry;
    private readonly IApplicationLifetimeService _applicationLifetimeService;
}
