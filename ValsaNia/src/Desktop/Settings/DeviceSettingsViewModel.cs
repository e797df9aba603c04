/*
 * Drives the device settings page in one of three modes chosen by a route string: an overview list
 * of saved devices, a detail editor for one saved device, or a setup flow that adds a new device
 * or replaces an existing one. Open parses the route and then builds or reuses the matching
 * editor. RefreshFavorites keeps the Devices rows in step with the favorites service; it closes
 * editors and navigation contexts for removed devices and queues catalogue artwork downloads for
 * devices that have no image. Row status comes from active audio components, the desktop view
 * model or status-change notifications, and Dispose unhooks every subscription and cancels pending
 * downloads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Desktop.Settings;

/// <summary>The saved-device overview, its inline editor, and the new-device wizard.</summary>
internal sealed class DeviceSettingsViewModel : SettingsViewModel, IDisposable, INotificationListner<AudioComponentStatusChangedNotification>
{
    /// <summary>
    /// Route grammar: "add" or "replace/{id}", either of which can be followed by "/manual" to open
    /// manual network entry instead of discovery.
    /// </summary>
    private const string AddRoute = "add";
    private const string ManualSuffix = "/manual";
    private const string ReplacePrefix = "replace/";
    /// <summary>
    /// Detail editors are cached per device id, so leaving and reopening a device reuses the same
    /// editor. An entry is removed only when its device disappears from the favorites.
    /// </summary>
    private readonly Dictionary<string, DeviceDetailEditor> editors = [];
    private readonly IFavoriteDevicesService favorites;
    private readonly IDeviceControlEntitlementService slots;
    private readonly DesktopLicenseProvider license;
    private readonly DesktopDeviceService browser;
    private readonly DeviceConfiguration configuration;
    private readonly IProductInformationCatalog catalog;
    private readonly DeviceArtworkService artwork;
    private readonly IUserSettings settings;
    private readonly Func<CancellationToken, Task<string?>> pickImage;
    private readonly Action<string?> navigate;
    private readonly ILogger logger;
    private readonly IAudioComponentManager manager;
    private readonly INotificationService notifications;
    /// <summary>
    /// Device ids whose automatic artwork download has already started during this view model's
    /// lifetime, so a failed attempt is not repeated on each refresh.
    /// </summary>
    private readonly HashSet<string> attemptedImages = [];
    /// <summary>
    /// Cancelled in Dispose so that pending artwork downloads stop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// The route currently shown; null means the overview.
    /// </summary>
    private string? route;
    private bool disposed;
    public ObservableCollection<SavedDeviceRow> Devices { get; } = [];

    public DeviceSettingsViewModel(DesktopViewModel desktop, IFavoriteDevicesService favorites,
        IDeviceControlEntitlementService slots, DesktopLicenseProvider license, DesktopDeviceService browser,
        DeviceConfiguration configuration, IProductInformationCatalog catalog, DeviceArtworkService artwork, IUserSettings settings,
        Func<CancellationToken, Task<string?>> pickImage, Action<string?> navigate,
        ILogger logger, IAudioComponentManager manager, INotificationService notifications)
    {
        Desktop = desktop; this.favorites = favorites; this.slots = slots; this.license = license; this.browser = browser;
        this.configuration = configuration; this.catalog = catalog;
        this.artwork = artwork; this.settings = settings; this.pickImage = pickImage;
        this.navigate = navigate; this.logger = logger; this.manager = manager; this.notifications = notifications;
        notifications.RegisterListener(this, true);
        Add = Command(() => navigate(AddRoute));
        Upgrade = Command(() => DesktopLinks.OpenAsync("https://vendor.example/pricing"));
        // Replace targets the only saved device, so it is enabled only when exactly one device may
        // be controlled and exactly one is saved.
        Replace = Command(() => navigate(ReplacePrefix + Devices[0].Id),
            () => SingleDevice && Devices.Count == 1);
        favorites.FavoriteDevicesChanged += OnFavoritesChanged;
        desktop.PropertyChanged += OnDesktopChanged;
        RefreshFavorites();
    }

    public DesktopViewModel Desktop { get; }
    public DeviceDetailEditor? Detail { get; private set; }
    public AddDeviceEditor? Setup { get; private set; }
    public bool IsOverview => Detail is null && Setup is null;
    public bool IsDetail => Detail is not null;
    public bool IsSetup => Setup is not null;
    public bool SingleDevice => slots.MaxControllableDevices == 1;
    public bool IsEmpty => Devices.Count == 0;
    public bool CanReplace => SingleDevice && Devices.Count == 1;
    public string Title => SingleDevice ? "My Device" : "Favorite Devices";
    public string Subtitle => SingleDevice ? "Configure your audio device" : "Select and manage your devices like amplifiers and players";
    public string? DetailTitle => Detail?.Name ?? Setup?.Title;
    public bool HasUnsavedChanges => editors.Values.Any(editor => editor.HasUnsavedChanges);
    public ICommand Upgrade { get; }
    public ICommand Add { get; }
    public ICommand Replace { get; }

    public void Open(string? id)
    {
        // Reopening the same non-null route does nothing, which keeps an open editor or a running
        // discovery intact. Null always passes through and resets the page to the overview.
        if (id is not null && id == route) return;
        Leave();
        route = id;
        // Example: "replace/abc/manual" gives manual = true, setupRoute = "replace/abc" and
        // previousId = "abc"; "add" gives manual = false and previousId = null.
        bool manual = id?.EndsWith(ManualSuffix, StringComparison.Ordinal) ?? false;
        string? setupRoute = manual ? id![..^ManualSuffix.Length] : id;
        if (setupRoute == AddRoute || setupRoute?.StartsWith(ReplacePrefix, StringComparison.Ordinal) == true)
        {
            string? previousId = setupRoute == AddRoute ? null : setupRoute![ReplacePrefix.Length..];
            // A replace route whose device is no longer saved opens no setup, so the page stays on
            // the overview.
            if (previousId is null || favorites.HasFavoriteDeviceWithId(previousId))
            {
                // The switch-to-manual callback navigates to the same setup route with "/manual"
                // appended, so manual entry comes back through Open as a new route with a fresh
                // setup editor.
                Setup = new(favorites, slots, license, browser, catalog, artwork, pickImage, previousId, manual,
                    () => navigate(setupRoute + ManualSuffix), device => CompleteSetup(setupRoute!, previousId, device), true);
                // Discovery runs fire-and-forget, and only in automatic mode.
                if (!manual) _ = Setup.DiscoverAsync();
            }
        }
        else if (id is not null)
        {
            // An id that is not saved leaves the page on the overview.
            var device = favorites.FindFavoriteDeviceById(id);
            if (device is not null)
            {
                if (!editors.TryGetValue(id, out var editor))
                {
                    editor = new(device, favorites, configuration, artwork, browser, settings, pickImage);
                    editors.Add(id, editor);
                }
                Detail = editor;
                // A cached editor may hold an older copy of the device, so it is refreshed with
                // the saved data before it opens.
                editor.Refresh(device);
                editor.Open();
            }
        }
        // This also raises change notifications, so IsOverview, IsDetail, IsSetup and DetailTitle
        // reflect the new mode.
        RefreshFavorites();
    }

    /// <summary>Close the setup flow and mark the device that was just saved.</summary>
    private void CompleteSetup(string setupRoute, string? previousId, FavoriteDevice device)
    {
        var navigation = Desktop.Navigation;
        // Drops the "favorite-devices" navigation contexts for both forms of the setup route and,
        // when replacing, for the old device id.
        navigation.RemoveContext("favorite-devices", setupRoute + ManualSuffix);
        navigation.RemoveContext("favorite-devices", setupRoute);
        if (previousId is not null) navigation.RemoveContext("favorite-devices", previousId);
        // The new-device mark is set after navigating, so that a Leave caused by this navigation,
        // which clears every IsNewlyAdded flag, cannot wipe it.
        navigate?.Invoke(null);
        Devices.First(row => row.Id == device.Id).IsNewlyAdded = true;
    }

    /// <summary>Return from manual network entry to automatic discovery.</summary>
    public void OpenDiscovery()
    {
        // Strips "/manual" from the current route, which reopens discovery for the same add or
        // replace target.
        if (Setup?.Manual == true && route is not null) navigate?.Invoke(route[..^ManualSuffix.Length]);
    }

    public void Leave()
    {
        foreach (var row in Devices) row.IsNewlyAdded = false;
        // Detail is only closed here and stays cached in editors, while Setup is disposed
        // outright.
        Detail?.Close(); Detail = null; Setup?.Dispose(); Setup = null; route = null;
    }

    public void RefreshAccess()
    {
        // Guards against refreshes posted to the UI thread that run after Dispose.
        if (disposed) return;
        Setup?.RefreshAccess();
        RefreshFavorites();
    }

    /// <summary>
    /// The refresh is posted to the Avalonia UI thread, so the bound ObservableCollection is
    /// changed there whatever thread raised the event.
    /// </summary>
    private void OnFavoritesChanged(object? sender, EventArgs args) =>
        Dispatcher.UIThread.Post(RefreshAccess);

    private void OnDesktopChanged(object? sender, PropertyChangedEventArgs args) => RefreshStatus();

    private void RefreshFavorites()
    {
        if (disposed) return;
        var saved = favorites.GetFavoriteDevices();
        // The rows to remove are snapshotted with ToArray because Devices is modified inside the
        // loop.
        var removed = Devices.Where(row => !saved.Any(device => device.Id == row.Id)).ToArray();
        foreach (var row in removed)
        {
            Devices.Remove(row);
            if (editors.Remove(row.Id, out var editor)) editor.Close();
            Desktop.Navigation.RemoveContext("favorite-devices", row.Id);
        }
        foreach (var device in saved)
        {
            var row = Devices.FirstOrDefault(item => item.Id == device.Id);
            // New rows receive navigate for opening, a fire-and-forget remove callback and
            // Connect.
            if (row is null) Devices.Add(new(device, navigate, id => _ = RemoveFavoriteAsync(id), Connect));
            else row.Refresh(device);
            if (editors.TryGetValue(device.Id, out var editor)) editor.Refresh(device);
            QueueMissingImage(device);
        }
        RefreshStatus();
        Changed(nameof(DetailTitle));
        // A null property name notifies every property, which covers IsEmpty, CanReplace, Title
        // and the rest.
        Changed(null);
        RefreshCommands();
    }

    private void QueueMissingImage(FavoriteDevice device)
    {
        // Downloads only when the device has no image, the catalogue has one, the user has not
        // opted out, and the id is new to attemptedImages. The Add call comes last so that an id
        // is recorded only when a download actually starts.
        if (!string.IsNullOrEmpty(device.ProductImageData) || !artwork.HasCatalogImage(device.Brand, device.ProductName)
            || SkipAutomaticImage(device.Id) || !attemptedImages.Add(device.Id)) return;
        _ = FillMissingImageAsync(device, lifetime.Token);
    }

    private bool SkipAutomaticImage(string id) =>
        settings.GetValue(Path.Combine("FavoriteDevices", id), "SkipAutomaticArtwork") == "True";

    private async Task FillMissingImageAsync(FavoriteDevice device, CancellationToken token)
    {
        try
        {
            var image = await artwork.DownloadAsync(device.Brand, device.ProductName, token);
            token.ThrowIfCancellationRequested();
            // The device is read again after the await because it may have been removed, given an
            // image or opted out while the download ran; the image is written only if none of
            // these happened.
            var current = favorites.FindFavoriteDeviceById(device.Id);
            if (image is null || current is null || !string.IsNullOrEmpty(current.ProductImageData) || SkipAutomaticImage(device.Id)) return;
            current.ProductImageData = image;
            favorites.UpdateFavoriteDevice(current);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error)
        {
            logger.LogInformation(error, "Could not load catalogue artwork for {Model}.", device.ProductName);
        }
    }

    private void RefreshStatus()
    {
        if (disposed) return;
        var active = manager.ActiveComponents;
        foreach (var row in Devices)
        {
            // The status of an active component takes precedence; otherwise the desktop view model
            // supplies the status for that id.
            var component = active.FirstOrDefault(item => item.Id == row.Id);
            row.SetStatus(component?.Status ?? Desktop.StatusFor(row.Id));
        }
    }

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        // Notifications for components without a saved row are ignored.
        if (!disposed) Devices.FirstOrDefault(row => row.Id == notification.AudioComponent.Id)?.SetStatus(notification.NewStatus);
        return Task.CompletedTask;
    }

    private void Connect(string id) => Run(() => browser.ConnectFavoriteAsync(favorites.GetFavoriteDeviceById(id), true));

    private async Task RemoveFavoriteAsync(string id)
    {
        try
        {
            // Clears any earlier error before the attempt; the row itself is not removed here.
            Message = "";
            if (favorites.HasFavoriteDeviceWithId(id)) await favorites.RemoveFavoriteDevice(id);
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "Could not remove saved device {DeviceId}.", id);
            Message = "Could not remove the saved device. " + error.Message;
        }
    }

    public void Dispose()
    {
        // Set first, so that refreshes or notifications arriving during teardown return early.
        disposed = true;
        notifications.UnregisterListener(this);
        favorites.FavoriteDevicesChanged -= OnFavoritesChanged;
        Desktop.PropertyChanged -= OnDesktopChanged;
        Leave();
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
