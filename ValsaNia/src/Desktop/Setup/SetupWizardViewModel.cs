/*
 * Runs first-time setup. A SetupWizardFlow moves between pages, a licence entry model handles
 * activation, and an AddDeviceEditor is created on the devices page. Each page change closes any
 * open editor, clears the licence key when the current page is not the licence page, and opens a
 * new scanning editor on the devices page. Property changes on the licence and device models all
 * feed into UpdateState, so the flow can allow or block navigation.
 */
using System.ComponentModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Desktop.Devices;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using ValsaNia.Desktop.Settings;
using ValsaNia.Presentation.Setup;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Desktop.Setup;

sealed class SetupWizardViewModel : SettingsViewModel, IDisposable
{
    readonly IServiceProvider services;
    readonly DesktopLicenseProvider license;
    readonly IFavoriteDevicesService favorites;
    readonly Func<CancellationToken, Task<string>> pickImage;
    public GeneralSettingsViewModel General { get; }
    public LicenseEntryViewModel Licensing { get; }
    public SetupWizardFlow Flow { get; }
    public AddDeviceEditor? DeviceEditor { get; private set; }
    public ICommand FindDevices { get; }
    public ICommand ReadTerms { get; }
    public string SavedDevices { get {var devices=favorites.GetFavoriteDevices();return devices.Length==0 ? "No devices saved yet." : "Saved devices: "+string.Join(", ",devices.Select(device=>device.DisplayName));}}

    public SetupWizardViewModel(IServiceProvider services, GeneralSettingsViewModel general, Func<CancellationToken, Task<string>> pickImage, bool accessOnly)
    {
        this.services=services;
        this.pickImage=pickImage;
        General=general;
        license=services.GetRequiredService<DesktopLicenseProvider>();
        favorites=services.GetRequiredService<IFavoriteDevicesService>();
        Licensing=new LicenseEntryViewModel(license,services.GetRequiredService<IDispatcherService>());
        // Finishing setup requires a licence and records completion in user settings. Continuing
        // from the licence page waits for the licence model and refreshes flow state before
        // reporting whether setup can proceed.
        Flow=new SetupWizardFlow(accessOnly,license.GetCurrentLicense()!=null,()=>{if(license.GetCurrentLicense()==null)throw new InvalidOperationException("Licence required.");services.GetRequiredService<IUserSettings>().SetValue("SetupWizardCompleted","true");},async()=>{var ready=await Licensing.ContinueSetupAsync();UpdateState();return ready;}){LicenceDescription= license.OffersBetaEvaluation ? "Start a trial, evaluate Advanced for one month, or enter a licence key." : "Start a free 14-day Essentials trial, or enter a licence key."};
        ReadTerms=Command(()=>DesktopLinks.OpenAsync("https://www.vendor.example/terms/"));
        FindDevices=Command(()=>OpenDevices());
        Flow.PageChanged+=PageChanged;
        Licensing.PropertyChanged+=RefreshState;
        UpdateState();
    }

    void PageChanged()
    {
        CloseDevices();
        if(!Flow.Licence)Licensing.LicenseKey="";
        if(Flow.Devices)OpenDevices();
        Changed(nameof(SavedDevices));
    }

    void OpenDevices(bool manual=false)
    {
        CloseDevices();
        // A null previousId means this editor always adds. Entering manually reopens it in manual
        // mode, each save refreshes the editor's access and the saved-device summary, and player
        // preferences are not applied on connect.
        DeviceEditor=new AddDeviceEditor(favorites,services.GetRequiredService<IDeviceControlEntitlementService>(),license,services.GetRequiredService<DesktopDeviceService>(),services.GetRequiredService<IProductInformationCatalog>(),services.GetRequiredService<DeviceArtworkService>(),pickImage,null,manual,()=>OpenDevices(true),_=>{DeviceEditor?.RefreshAccess();Changed(nameof(SavedDevices));},false);
        DeviceEditor.PropertyChanged+=RefreshState;
        Changed(nameof(DeviceEditor));
        UpdateState();
        // Discovery runs without being awaited, and the editor reports its own errors through
        // DiscoveryStatus.
        if(!manual)DeviceEditor.DiscoverAsync();
    }

    void CloseDevices()
    {
        if(DeviceEditor==null)return;
        // Unsubscribing first stops the discarded editor from updating wizard state.
        DeviceEditor.PropertyChanged-=RefreshState;
        DeviceEditor.Dispose();
        DeviceEditor=null;
        Changed(nameof(DeviceEditor));
    }

    void RefreshState(object? sender,PropertyChangedEventArgs args)=>UpdateState();
    /// <summary>
    /// Busy combines the licence entry, the licence provider and the current editor, so navigation
    /// stays blocked while any of them is working.
    /// </summary>
    void UpdateState()=>Flow.Update(license.GetCurrentLicense()!=null,Licensing.Busy||license.Busy||DeviceEditor?.Busy==true,Licensing.CanContinueSetup);
    public void Dispose()
    {
        Flow.PageChanged-=PageChanged;
        Licensing.PropertyChanged-=RefreshState;
        Licensing.Dispose();
        CloseDevices();
    }
}
