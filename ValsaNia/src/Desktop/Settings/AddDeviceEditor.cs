/*
 * Adds or replaces a saved device, either from a network scan or from a host, MAC and name typed
 * in by hand. DiscoverAsync streams scan results into Candidates, and each row can be saved
 * directly through AddFound. The manual path uses Identify to fill the fields from a host and Save
 * to store them. Both paths end in SaveDeviceAsync, which checks licence slots and duplicates
 * again, adds or replaces the favourite, reports it through the completed callback and then
 * connects. One lifetime token, cancelled in Dispose, stops scans, previews and pending saves once
 * the editor is closed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.AudioComponents.Controls;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Platform;

namespace ValsaNia.Desktop.Settings;

sealed class AddDeviceEditor : SettingsViewModel,IDisposable
{
    readonly IFavoriteDevicesService favorites;
    readonly IDeviceControlEntitlementService slots;
    readonly DesktopLicenseProvider license;
    readonly DesktopDeviceService browser;
    readonly IProductInformationCatalog catalog;
    readonly Func<CancellationToken,Task<string>> pickImage;
    readonly Action<FavoriteDevice> completed;
    /// <summary>
    /// When set, saving replaces this favourite instead of adding one. It is also left out of
    /// duplicate checks, so the device being replaced can be saved over itself.
    /// </summary>
    readonly string? previousId;
    readonly bool applyPlayerPreferences;
    readonly DeviceArtworkService artwork;
    readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// These are the manual-entry fields. All except discoveryStatus are cleared when the ecosystem
    /// changes.
    /// </summary>
    string host="",mac="",name="",brand="",model="",image="",discoveryStatus="";
    bool isDiscovering;
    DesktopEcosystem ecosystem=DesktopEcosystem.BluOS;
    public ObservableCollection<DiscoveredDeviceRow> Candidates{get;}=[];
    public string ReplacementHint{get;}="";
    public AddDeviceEditor(IFavoriteDevicesService favorites,IDeviceControlEntitlementService slots,DesktopLicenseProvider license,DesktopDeviceService browser,IProductInformationCatalog catalog,DeviceArtworkService artwork,Func<CancellationToken,Task<string>> pickImage,string? previousId,bool manual,Action enterManually,Action<FavoriteDevice> completed,bool applyPlayerPreferences=true)
    {
        this.favorites=favorites;this.slots=slots;this.license=license;this.browser=browser;Ecosystems=browser.Ecosystems.Available;this.catalog=catalog;
        this.artwork=artwork;
        // The replacement hint is filled only when previousId still matches an existing favourite.
        // Otherwise it stays empty.
        this.pickImage=pickImage;this.previousId=previousId;if(previousId!=null&&favorites.FindFavoriteDeviceById(previousId)is FavoriteDevice previous)ReplacementHint="Adding a device will replace "+previous.DisplayName+".";this.completed=completed;this.applyPlayerPreferences=applyPlayerPreferences;Manual=manual;
        EnterManually=Command(enterManually);
        ConnectionHelp=Command(()=>DesktopLinks.OpenAsync(DeviceConnectionHelpArticles.GetUri(Ecosystem.Help).AbsoluteUri));
        SupportedDevices=Command(()=>DesktopLinks.OpenAsync("https://www.vendor.example/supported-devices/"));
        // Identify needs only a valid host. Save also needs free licence capacity, a valid MAC and
        // a non-blank name.
        Identify=Command(IdentifyAsync,()=>DeviceAddress.IsValidHost(Host));
        SelectImage=Command(PickAsync);
        Save=Command(SaveManualAsync,CanSaveManual);
    }
    public IReadOnlyList<string> Brands=>catalog.GetAllBrands();
    public IReadOnlyList<string> Models=>catalog.GetProductsByBrand(Brand);
    public IReadOnlyList<DesktopEcosystem> Ecosystems{get;private set;}
    public DesktopEcosystem Ecosystem
    {
        get=>ecosystem;
        set
        {
            // Set returns false when the value is unchanged, so choosing the same ecosystem again
            // keeps what was typed. A real change clears the fields, and Changed(null) refreshes
            // every binding.
            if(value==null||!Set(ref ecosystem,value))return;
            host=mac=name=brand=model=image="";Changed(null);RefreshCommands();
        }
    }
    public string SaveLabel=>previousId==null?"Add device":"Replace device";
    public bool Manual{get;}
    public string Title=>Manual?SaveLabel+" manually":SaveLabel;
    public bool ShowDiscoverySummary=>!Manual && Candidates.Count==0;
    public bool IsDiscovering{get=>isDiscovering;private set=>Set(ref isDiscovering,value);}
    public string DiscoveryStatus{get=>discoveryStatus;private set=>Set(ref discoveryStatus,value);}
    /// <summary>
    /// Adding needs a free slot, while replacing needs only room for at least one device, because
    /// the replaced entry gives up its own slot. Nothing can be stored while the licence provider
    /// is busy or there is no licence.
    /// </summary>
    public bool CanStore=>license.Busy==false&&license.GetCurrentLicense()!=null&&(previousId==null?slots.CanStoreAdditionalDevice:slots.MaxControllableDevices>=1);
    public string AccessHint=>license.GetCurrentLicense()!=null?"Your licence has no free device slots. Remove a saved device to free a slot.":"A licence or trial is required to save a device.";
    public string Host{get=>host;set{if(Set(ref host,value))RefreshCommands();}}
    public string Mac{get=>mac;set{if(Set(ref mac,value))RefreshCommands();}}
    public string Name{get=>name;set{if(Set(ref name,value))RefreshCommands();}}
    /// <summary>
    /// A new brand changes the model list and may change the catalogue hint, so both are announced
    /// again.
    /// </summary>
    public string Brand{get=>brand;set{if(Set(ref brand,value)){Changed(nameof(Models));Changed(nameof(CatalogHint));}}}
    public string Model{get=>model;set{if(Set(ref model,value))Changed(nameof(CatalogHint));}}
    public string ImageData{get=>image;private set=>Set(ref image,value);}
public string CatalogHint
{
    get
    {
        if(string.IsNullOrWhiteSpace(Model))return string.Empty;
        var information=catalog.FindProductInformation(Brand,Model);
        if(information==null)return "This model is not in the product catalogue. You can choose its image.";
        // An empty provider list gives no warning. Only a non-empty list that lacks the current
        // ecosystem's id does.
        if(information.SupportedProviders.Length>0&&!information.SupportedProviders.Contains(Ecosystem.Id))return "The catalogue lists a different provider for this model. Check that it supports "+Ecosystem.Name+".";
        return string.Empty;
    }
}
    public ICommand ConnectionHelp{get;}
    public ICommand SupportedDevices{get;}
    public ICommand EnterManually{get;}
    public ICommand Identify{get;}
    public ICommand SelectImage{get;}
    public ICommand Save{get;}

    public async Task DiscoverAsync()
    {
        var token=lifetime.Token;IsDiscovering=true;DiscoveryStatus="Looking for devices…";
        try
        {
            var found=new Progress<AudioComponentRegistration>(device=>
            {
                // Results reported after the editor closes are ignored, so no rows are added to a
                // discarded list.
                if(token.IsCancellationRequested)return;
                var row=new DiscoveredDeviceRow(device,AddFound);
                // A row counts as already saved when a different favourite, other than the one
                // being replaced, has the same provider and MAC identity.
                row.SetAlreadySaved(favorites.GetFavoriteDevices().Any(saved=>saved.Id!=previousId&&SameDevice(saved,device.Provider.ProviderId,device.MacAddress)));
                Candidates.Add(row);
                // The summary shows only while the list is empty, so it needs announcing again
                // only when the first row arrives.
                if(Candidates.Count==1)Changed(nameof(ShowDiscoverySummary));
                LoadPreviewAsync(row,token);
            });
            // The status is cleared when devices were found, because the rows are shown in its
            // place.
            var devices=await browser.Ecosystems.ScanAsync(token,found);token.ThrowIfCancellationRequested();DiscoveryStatus=devices.Count==0?"No devices found. Check Local Network access or add a device manually.":"";
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested){}
        catch(Exception x){if(!token.IsCancellationRequested)DiscoveryStatus="Could not search for devices. "+x.Message;}
        finally{IsDiscovering=false;}
    }
    /// <summary>
    /// Saving a scanned row creates a favourite with a new GUID id, the scanned identity and
    /// whatever preview image the row holds at that moment.
    /// </summary>
    void AddFound(DiscoveredDeviceRow row)=>Run(()=>{var device=row.Registration;return SaveDeviceAsync(new FavoriteDevice(Guid.NewGuid().ToString(),device.Provider.ProviderId,device.DisplayName,device.ComponentTypes,device.BrandName,device.ModelName,row.ImageData,device.MacAddress,device.HostName,0));});
    async Task IdentifyAsync()
    {
        var token=lifetime.Token;
        // The identify result overwrites every manual field. Its embedded icon is used until a
        // downloaded preview replaces it.
        var device=await browser.Ecosystems.IdentifyAsync(Ecosystem.Id,Host,token);token.ThrowIfCancellationRequested();
        Host=device.HostName??"";Mac=device.MacAddress??"";Name=device.DisplayName;Brand=device.BrandName;Model=device.ModelName;ImageData=device.Icon?.Base64??"";
        var preview=await DownloadPreviewAsync(device,token);token.ThrowIfCancellationRequested();if(preview!=null)ImageData=preview;
    }
    async Task LoadPreviewAsync(DiscoveredDeviceRow row,CancellationToken token)
    {
        var preview=await DownloadPreviewAsync(row.Registration,token);
        if(!token.IsCancellationRequested&&preview!=null)row.ImageData=preview;
    }
    /// <summary>
    /// Network, file, format and cancellation errors all return null, so a missing preview never
    /// breaks discovery or identification. Other exceptions still propagate.
    /// </summary>
    async Task<string?> DownloadPreviewAsync(AudioComponentRegistration device,CancellationToken token)
    {
        try{return await artwork.DownloadAsync(device.BrandName,device.ModelName,token);}
        catch(Exception x)when(x is HttpRequestException or IOException or InvalidDataException or OperationCanceledException){return null;}
    }
    async Task PickAsync()
    {
        var token=lifetime.Token;
        var picked=await pickImage(token);token.ThrowIfCancellationRequested();if(picked!=null)ImageData=picked;
    }
    bool CanSaveManual()=>CanStore&&DeviceAddress.IsValidHost(Host)&&DeviceAddress.IsValidMac(Mac)&&!string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// A manually added device is stored as both music player and amplifier, with its text fields
    /// trimmed.
    /// </summary>
    Task SaveManualAsync()=>SaveDeviceAsync(new FavoriteDevice(Guid.NewGuid().ToString(),Ecosystem.Id,Name.Trim(),[AudioComponentType.MusicPlayer,AudioComponentType.Amplifier],Brand.Trim(),Model.Trim(),ImageData,Mac.Trim(),Host.Trim(),0));
    async Task SaveDeviceAsync(FavoriteDevice device)
    {
        var token=lifetime.Token;token.ThrowIfCancellationRequested();
        // These checks repeat the Save command's guard because AddFound saves scanned rows without
        // going through CanSaveManual.
        if(!CanStore||!DeviceAddress.IsValidHost(device.HostName)||!DeviceAddress.IsValidMac(device.MacAddress)||string.IsNullOrWhiteSpace(device.DisplayName))throw new InvalidOperationException("Check the device identity and available licence slots.");
        if(favorites.GetFavoriteDevices().Any(saved=>saved.Id!=previousId&&SameDevice(saved,device.Provider,device.MacAddress)))throw new InvalidOperationException("This device is already saved.");
        if(previousId==null)await favorites.AddFavoriteDevice(device);else await favorites.ReplaceFavoriteDevice(previousId,device);
        // If the editor closed while storing, the favourite stays saved, but completion and
        // connection are skipped.
        if(token.IsCancellationRequested)return;completed(device);await browser.ConnectFavoriteAsync(device,applyPlayerPreferences);
    }
    /// <summary>
    /// A duplicate means the same provider and equal DeviceAddress.Identity values for the MAC, not
    /// equal raw MAC strings.
    /// </summary>
    static bool SameDevice(FavoriteDevice saved,string provider,string mac)=>saved.Provider==provider&&DeviceAddress.Identity(saved.MacAddress)==DeviceAddress.Identity(mac);

    /// <summary>
    /// Call this after the licence or saved devices change. It reloads the ecosystem list and falls
    /// back to the default ecosystem if the current one is gone. It then announces slot state again
    /// and rechecks every candidate row against the current favourites.
    /// </summary>
    public void RefreshAccess(){var current=browser.Ecosystems.Available;if(!Ecosystems.SequenceEqual(current))Ecosystems=current;if(!Ecosystems.Contains(Ecosystem))Ecosystem=DesktopEcosystem.BluOS;Changed(nameof(Ecosystems));Changed(nameof(CanStore));Changed(nameof(AccessHint));var saved=favorites.GetFavoriteDevices();foreach(var row in Candidates)row.SetAlreadySaved(saved.Any(device=>device.Id!=previousId&&SameDevice(device,row.Registration.Provider.ProviderId,row.Registration.MacAddress)));RefreshCommands();}
    /// <summary>
    /// Cancelling before disposing lets pending scans, previews and saves see the cancellation.
    /// </summary>
    public void Dispose(){lifetime.Cancel();lifetime.Dispose();}
}
