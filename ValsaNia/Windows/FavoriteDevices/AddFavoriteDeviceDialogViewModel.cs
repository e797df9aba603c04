using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Controls;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Utilities;
using static ValsaNia.Features.SetupWizard.WizardUi;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

/// <summary>
/// Adding a favourite device (settings cards, setup wizard): searches the network through every active feature's
/// discovery services and saves the chosen device, within the number of favourite devices the licence allows. On the
/// single-device card the chosen device replaces the saved one.
/// </summary>
internal sealed class AddFavoriteDeviceDialogViewModel : BaseViewModel
{
    private readonly IFeatureManager _featureManager;
    private readonly IEntitlementService _entitlementService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IProductInformationCatalog _productInformationCatalog;
    private readonly IUsageTelemetry _usageTelemetry;
    private CancellationTokenSource? _discovery;
    private AudioComponentRegistration? _selectedDevice;
    private string _status = "";

    public AddFavoriteDeviceDialogViewModel(IFeatureManager featureManager, IEntitlementService entitlementService, IDispatcherService dispatcherService,
        IFavoriteDevicesService favoriteDevicesService, IProductInformationCatalog productInformationCatalog, IUsageTelemetry usageTelemetry)
    {
        _featureManager = featureManager;
        _entitlementService = entitlementService;
        _dispatcherService = dispatcherService;
        _favoriteDevicesService = favoriteDevicesService;
        _productInformationCatalog = productInformationCatalog;
        _usageTelemetry = usageTelemetry;
        AddDeviceCommand = new AsyncRelayCommand(AddSelectedDeviceAsync, () => SelectedDevice is not null);
    }

    public bool ReplacesSavedDevice { get; set; }
    public ObservableCollection<AudioComponentRegistration> FoundDevices { get; } = [];
    public AudioComponentRegistration? SelectedDevice { get => _selectedDevice; set => SetField(ref _selectedDevice, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public string SavedDevices => string.Join(", ", _favoriteDevicesService.GetFavoriteDevices().Select(device => device.DisplayName));
    public ICommand AddDeviceCommand { get; }

    public void StartDiscovery()
    {
        StopDiscovery();
        _discovery = new CancellationTokenSource();
        FoundDevices.Clear();
        Status = "Searching...";
        OnPropertyChanged(nameof(SavedDevices));
        var services = _featureManager.GetAllActiveFeatures().OfType<IProvideDiscoveryServices>().SelectMany(feature => feature.GetAllAudioComponentDiscoveryServices());
        foreach (var service in services)
            _ = service.StartNewDiscoveryAsync(
                (_, registration) => _dispatcherService.InvokeAsync(() => FoundDevices.Add(registration)),
                _ => _dispatcherService.InvokeAsync(() => Status = $"{FoundDevices.Count} device(s) found."),
                _discovery.Token);
    }

    public void StopDiscovery() => _discovery?.Cancel();

    private async Task AddSelectedDeviceAsync()
    {
        var device = SelectedDevice!;
        var saved = _favoriteDevicesService.GetFavoriteDevices();
        var maximum = _entitlementService.HasEntitlement<MaxNofFavoriteDevicesEntitlement>() ? _entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value : 0;
        var replaced = ReplacesSavedDevice && saved.Length > 0 ? saved[0] : null;
        if (replaced is null && saved.Length >= maximum)
        {
            Status = $"Your license allows {maximum} device(s).";
            return;
        }

        var imageUrl = _productInformationCatalog.FindProductInformation(device.BrandName, device.ModelName)?.ProductImageUrl;
        var image = string.IsNullOrEmpty(imageUrl) ? null : (await ImageHelper.DownloadImageWithBase64Async(imageUrl)).Base64;
        var favorite = new FavoriteDevice(Guid.NewGuid().ToString(), device.Provider.ProviderId, device.DisplayName, device.ComponentTypes,
            device.BrandName, device.ModelName, image ?? "", device.MacAddress ?? "", device.HostName, 0);
        // The plug-ins' add interceptors run first (HEOS asks for the account); the first that declines cancels the add.
        foreach (var interceptor in Application.Current.GetServiceProvider().GetRequiredService<IFavoriteDeviceAddInterceptorRegistry>().GetInterceptors())
            if (!await interceptor.BeforeAddAsync(favorite, CancellationToken.None))
                return;
        if (replaced is null)
            await _favoriteDevicesService.AddFavoriteDevice(favorite);
        else
            await _favoriteDevicesService.ReplaceFavoriteDevice(replaced.Id, favorite);
        _usageTelemetry.Track("favorite-devices", "device_added", device.BrandName);
        Status = $"{device.DisplayName} added.";
        OnPropertyChanged(nameof(SavedDevices));
    }
}

/// <summary>The window that adds a favourite device; the search stops when it closes.</summary>
internal sealed class AddFavoriteDeviceDialog : Window
{
    public AddFavoriteDeviceDialog(AddFavoriteDeviceDialogViewModel viewModel)
    {
        Title = "Add device";
        Width = 480;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DataContext = viewModel;
        Content = CreatePanel();
        Loaded += (_, _) => viewModel.StartDiscovery();
        Closed += (_, _) => viewModel.StopDiscovery();
    }

    /// <summary>Search status, found devices, Add, and the saved devices (also the wizard's device step).</summary>
    public static StackPanel CreatePanel() =>
        Stack(Text("Status"),
            Bind(Bind(new ListBox { DisplayMemberPath = "DisplayName", Height = 160 }, ItemsControl.ItemsSourceProperty, "FoundDevices"), System.Windows.Controls.Primitives.Selector.SelectedItemProperty, "SelectedDevice"),
            Button("Add device", "AddDeviceCommand"), Text("SavedDevices"));
}
