/*
 * Runs the media browser's browsing session: it acquires each controllable registered device,
 * decides from its browse and local playback capabilities where it appears, wires its include
 * toggle, and connects any that are not connected. Search results arrive in batches and are merged
 * into groups keyed by header. Play actions turn a result back into a contract item and run it
 * through the playback executor while the device shows as busy. Search filters and per-device
 * inclusion are stored as "True"/"False" strings in user settings, and changing either reruns the
 * search or refreshes the browse view. Every acquire and connect step first passes
 * CanControlDevice and uses the session token, which stays null, and so falls back to
 * CancellationToken.None, until InitializeBrowsingSessionAsync has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
/// Host for the MediaBrowser window. Owns the browsing session devices, search dispatch and browse state.
/// </summary>
/// <typeparam name="TImage">The opaque artwork handle type supplied by the UI layer.</typeparam>
/// <typeparam name="TBrush">The opaque theme-brush handle type supplied by the UI layer.</typeparam>
internal partial class MediaBrowserWindowViewModel<TImage, TBrush> : BaseViewModel,
    IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
    #region Privates

    // ---- Search state binder methods ----------------------------------------

    private void MergeGroup(string header, string icon, IReadOnlyList<SearchResultItem> items)
    {
        // An empty batch returns before the lookup, so no empty group with only a header is ever
        // created.
        if (items.Count == 0) return;

        // Groups are matched by exact header text, so when two devices both return a "Tracks"
        // batch, the second batch is appended to the first group instead of creating a duplicate
        // group.
        var existing = SearchResultGroups.FirstOrDefault(g => g.Header == header);
        var newItemVms = items.Select(MapToSearchItemViewModel).ToList();

        if (existing == null)
        {
            // The icon is used only when the group is first created; a later batch with the same
            // header keeps the first icon.
            SearchResultGroups.Add(new SearchResultGroupViewModel(header, icon, newItemVms));
            return;
        }

        foreach (var item in newItemVms)
            existing.Items.Add(item);

        // Items are appended one at a time, and this call runs once after the whole batch rather
        // than once per item.
        existing.RaiseCountChanged();
    }

    /// <summary>
    /// Null artist and album values become empty strings here, so the reverse mapping in
    /// OnSearchPlayAction sends empty strings rather than null back to the capability.
    /// </summary>
    private static SearchResultItemViewModel MapToSearchItemViewModel(SearchResultItem item) => new()
    {
        Id = item.Id,
        Name = item.Name,
        Artist = item.Artist ?? string.Empty,
        Album = item.Album ?? string.Empty,
        ImageUrl = item.ImageUrl,
        Type = item.Type,
        SourceDeviceName = item.SourceDeviceName,
        SourcePlatform = item.SourcePlatform,
        AudioComponentId = item.AudioComponentId,
        PlatformData = item.PlatformData
    };

    /// <summary>
    /// Returns void, so callers cannot await it; every exception from connecting or playing is
    /// caught below and only recorded as a "failed" telemetry result.
    /// </summary>
    private async void OnSearchPlayAction(SearchResultItemViewModel item, PlaybackAction action)
    {
        if (item == null)
            return;
        // Without control rights or a search capability for the source device it returns silently,
        // with no busy state and no telemetry.
        if (!CanControlDevice(item.AudioComponentId) || _searchAggregator.GetSearchCapabilityFor(item.AudioComponentId) == null)
            return;

        // Only the result's own device is marked busy, and the finally block clears it on success,
        // on failure and on the early return after the second control check.
        var busyDeviceIds = new HashSet<string> { item.AudioComponentId };
        SetDevicesBusyState(busyDeviceIds, true);

        try
        {
            // Connecting is not tied to the session token. EnsureDeviceConnectedAsync returns at
            // once when the device is already connecting or connected.
            await EnsureDeviceConnectedAsync(item.AudioComponentId, CancellationToken.None).ConfigureAwait(false);

            // The capability takes the contract item type, so the view model's fields are copied
            // back into a new SearchResultItem.
            var resultItem = new SearchResultItem
            {
                Id = item.Id,
                Name = item.Name,
                Artist = item.Artist,
                Album = item.Album,
                ImageUrl = item.ImageUrl,
                Type = item.Type,
                SourceDeviceName = item.SourceDeviceName,
                SourcePlatform = item.SourcePlatform,
                AudioComponentId = item.AudioComponentId,
                PlatformData = item.PlatformData
            };

            // Control is checked again because the connect step was awaited, and the window may
            // have been disposed or control revoked in the meantime; this return skips telemetry
            // but still clears the busy state.
            if (!CanControlDevice(item.AudioComponentId))
                return;

            // The executor resolves the device's ISearchCapability and passes it to the lambda,
            // together with the session token, or CancellationToken.None when no session exists.
            await _playbackExecutor.ExecuteAsync<ISearchCapability>(
                item.AudioComponentId,
                (capability, token) => capability.PlayItemAsync(resultItem, action, token),
                _sessionCts?.Token ?? CancellationToken.None).ConfigureAwait(false);

            // For example, PlayNext on an album yields the event "search-play-next" with the
            // detail "type:album;platform:…", where the platform part reads "unknown" when blank.
            TrackMediaPlayback("search", action, item.Type.ToString(), item.SourcePlatform, "succeeded");
        }
        catch
        {
            TrackMediaPlayback("search", action, item.Type.ToString(), item.SourcePlatform, "failed");
        }
        finally
        {
            SetDevicesBusyState(busyDeviceIds, false);
        }
    }

    private void OnClearSearch()
    {
        SearchText = string.Empty;
    }

    // ---- Browse state binder / loading methods ------------------------------

    private SearchResultTypeFilter BuildSearchFilter()
    {
        // Each enabled toggle ORs in its flag; with all four off the result stays None, and with
        // all on it is Tracks|Albums|Artists|Playlists.
        var filter = SearchResultTypeFilter.None;
        if (IncludeTracks)
            filter |= SearchResultTypeFilter.Tracks;
        if (IncludeAlbums)
            filter |= SearchResultTypeFilter.Albums;
        if (IncludeArtists)
            filter |= SearchResultTypeFilter.Artists;
        if (IncludePlaylists)
            filter |= SearchResultTypeFilter.Playlists;
        return filter;
    }

    // Search result filters (include toggles) &#x2014; load/save the filter settings, and rerun the current search when one changes.

    private void LoadSearchFilterSettings()
    {
        // The backing fields are assigned directly, so no property setter runs while the settings
        // load; each filter defaults to on.
        _includeTracks = ReadFilterSetting("IncludeTracks", true);
        _includeAlbums = ReadFilterSetting("IncludeAlbums", true);
        _includeArtists = ReadFilterSetting("IncludeArtists", true);
        _includePlaylists = ReadFilterSetting("IncludePlaylists", true);
    }

    private bool ReadFilterSetting(string key, bool defaultValue)
    {
        var raw = _userSettings.GetValue(SearchFilterSettingsPath, key);
        // A missing or unparsable value such as "yes" falls back to the default; bool.TryParse
        // accepts "True" or "false" in any letter case.
        return raw != null && bool.TryParse(raw, out var value) ? value : defaultValue;
    }

    private void OnSearchFilterChanged(string key, bool newValue)
    {
        try
        {
            // A failed write is ignored, so the toggle still applies to the current results even
            // when it cannot be persisted.
            _userSettings.SetValue(SearchFilterSettingsPath, key, newValue.ToString());
        }
        catch (Exception) { }

        // Only switching a filter off removes results at once; switching one on waits for the
        // search to rerun below.
        if (!newValue)
        {
            // Maps the setting key to the result group header; an unknown key maps to null and
            // removes nothing.
            var headerToDrop = key switch
            {
                "IncludeTracks" => "Tracks",
                "IncludeAlbums" => "Albums",
                "IncludeArtists" => "Artists",
                "IncludePlaylists" => "Playlists",
                _ => null
            };
            if (headerToDrop != null)
            {
                // The group collection is changed on the dispatcher thread, the same way other
                // collection changes in this class are marshalled.
                _dispatcherService.Invoke(() =>
                {
                    var groupToDrop = SearchResultGroups.FirstOrDefault(g => g.Header == headerToDrop);
                    if (groupToDrop != null)
                        SearchResultGroups.Remove(groupToDrop);

                    // HasSearchResults is recomputed from what remains: dropping a 5-item Tracks
                    // group while a 3-item Albums group stays gives a total of 3, so it stays
                    // true.
                    var total = SearchResultGroups.Sum(g => g.Items.Count);
                    HasSearchResults = total > 0;
                });
            }
        }

        // The search reruns only after a first search with non-blank text; the task is discarded
        // and not awaited.
        if (HasSearched && !string.IsNullOrWhiteSpace(SearchText))
            _ = ExecuteSearchAsync();
    }

    // Library lifecycle and session-device lifecycle &#x2014; acquire every controllable device, build the source list, connect everything.

    private async Task InitializeBrowsingSessionAsync()
    {
        // Later methods read this field's token, or fall back to CancellationToken.None when it is
        // still null.
        _sessionCts = new CancellationTokenSource();
        var token = _sessionCts.Token;

        IsInitializingSession = true;
        try
        {
            // Connect tasks are started as each device is processed, then awaited together at the
            // end, so a slow connection does not hold up listing the next device.
            var connectTasks = new List<Task>();
            var favorites = _favoriteDevicesService.GetFavoriteDevices();

            // Filtered here by entitlement only; AcquireForBrowsingAsync also checks the control
            // guard and disposal. Sorting by display name fixes the order in which devices are
            // added.
            foreach (var registration in _audioComponentRegistry.GetAllRegistrations()
                         .Where(r => _deviceControlEntitlementService.CanControl(r.Id))
                         .OrderBy(r => r.DisplayName))
            {
                // A cancelled token stops the loop; devices already added stay in the lists.
                if (token.IsCancellationRequested)
                    break;

                IAudioComponent component;
                try
                {
                    component = await AcquireForBrowsingAsync(registration);
                }
                catch
                {
                    // Any acquisition failure skips this device, including the
                    // OperationCanceledException that AcquireForBrowsingAsync throws for a device
                    // that may not be controlled.
                    continue;
                }

                // Acquire every controllable device, then decide which to present as a "Source"
                // in this window based on its browse and local playback capabilities.
                var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
                var browseCapability = capabilities.FindCapability<IBrowseCapability>();
                var localPlaybackCapability = capabilities.FindCapability<ILocalFilePlaybackCapability>();

                // A device without browse or local playback presents no Source here. Its connection is
                // released unless it is a favorite that is neither local software nor an online music service.
                if (browseCapability == null && localPlaybackCapability == null)
                {
                    if (!(favorites.Any(favorite => favorite.Id == registration.Id) &&
                          !registration.IsLocalSoftware &&
                          !registration.IsOnlineMusicService))
                        try { _deviceSession.Release(component.Id); } catch { /* nothing to release */ }
                    continue;
                }

                // Network devices are constructed from a saved/discovered URI, but the built instance's
                // Hostname can be empty. Backfill it from the registration's host name (falling back to
                // the persisted favorite) before anything touches the instance.
                if (component is INetworkedAudioComponent networked && string.IsNullOrEmpty(networked.Hostname))
                {
                    var fav = favorites.FirstOrDefault(f => f.Id == registration.Id);
                    var host = !string.IsNullOrEmpty(registration.HostName) ? registration.HostName : fav?.HostName;
                    if (!string.IsNullOrEmpty(host))
                        networked.Hostname = host;
                }

                // Names saved with a favorite take precedence; for example, a favorite named
                // "Kitchen" is shown as "Kitchen" instead of the registration's display name.
                var favorite = favorites.FirstOrDefault(f => f.Id == registration.Id);
                var deviceVm = _ui.CreateDevice();
                deviceVm.Id = component.Id;
                deviceVm.DisplayName = favorite?.DisplayName ?? registration.DisplayName;
                deviceVm.Brand = favorite?.Brand ?? registration.BrandName;
                deviceVm.ProductName = favorite?.ProductName ?? registration.ModelName;
                deviceVm.RegistrationIcon = _ui.DecodeImage(registration.Icon);
                deviceVm.Status = component.Status;
                // Wire IsIncluded persistence BEFORE the device becomes visible.
                WireDevice(deviceVm);

                // Only browse-capable devices go into SessionDevices and the device tree; a device
                // with only local playback joins just the local playback list, so inclusion
                // toggles, RefreshCurrentBrowseView and EnsureIncludedDevicesConnectedAsync never
                // see it.
                _dispatcherService.Invoke(() =>
                {
                    if (browseCapability != null)
                    {
                        SessionDevices.Add(deviceVm);
                        AddDeviceTreeNode(deviceVm);
                    }

                    if (localPlaybackCapability != null)
                        AddLocalPlaybackDevice(deviceVm);
                });

                // Only NotConnected devices start connecting; devices that are already connecting
                // or connected are left as they are.
                if (component.Status == AudioComponentStatus.NotConnected)
                    connectTasks.Add(ConnectComponentAsync(component, token));
            }

            // Set once after the loop, so the flag reflects the whole device list rather than each
            // addition.
            _dispatcherService.Invoke(() => HasSessionDevices = SessionDevices.Count > 0);

            // ConnectComponentAsync swallows its own exceptions, so this await does not fault on
            // connection errors.
            if (connectTasks.Count > 0)
                await Task.WhenAll(connectTasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception)
        {
        }
        finally
        {
            // The flag is reset whether the session finished, was cancelled or failed.
            IsInitializingSession = false;
        }
    }

    private Task<IAudioComponent> AcquireForBrowsingAsync(AudioComponentRegistration registration)
    {
        // Throwing OperationCanceledException lets callers' catch blocks treat a device that may
        // not be controlled like any other failed acquisition.
        if (!CanControlDevice(registration.Id))
            throw new OperationCanceledException();

        return _deviceSession.AcquireAsync(registration, _sessionCts?.Token ?? CancellationToken.None);
    }

    private bool CanControlDevice(string? id) =>
        !_disposed && _deviceControlEntitlementService.CanControl(id) && (_controlGuard?.CanControl(id) ?? true);

    private async Task ConnectComponentAsync(IAudioComponent component, CancellationToken token)
    {
        try
        {
            // Cancellation and control are checked both before and after the awaited verification,
            // since either can change while verification runs.
            token.ThrowIfCancellationRequested();
            if (!CanControlDevice(component.Id))
                return;

            // Verification is optional and runs only when the component's registration can still
            // be found.
            if (_connectionVerifier != null)
            {
                var registration = _audioComponentRegistry.FindRegistrationById(component.Id);
                if (registration != null)
                    await _connectionVerifier.VerifyAsync(registration, token).ConfigureAwait(false);
            }

            token.ThrowIfCancellationRequested();
            if (!CanControlDevice(component.Id))
                return;

            // Any exception here is swallowed, cancellation included, so callers never see a
            // failed connection and the device's status is not changed by this method.
            await component.StartConnecting(token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private async Task EnsureIncludedDevicesConnectedAsync(CancellationToken token)
    {
        // Only included session devices are connected; with none included, the method returns
        // before creating any tasks.
        var included = SessionDevices.Where(d => d.IsIncluded).ToList();
        if (included.Count == 0)
            return;

        var connectionTasks = included
            .Select(d => EnsureDeviceConnectedAsync(d.Id, token))
            .ToList();

        // Each call already handles its own acquisition and connection errors; this catch keeps
        // any remaining fault from reaching the caller.
        try { await Task.WhenAll(connectionTasks).ConfigureAwait(false); }
        catch { }
    }

    private async Task EnsureDeviceConnectedAsync(string audioComponentId, CancellationToken token)
    {
        if (string.IsNullOrEmpty(audioComponentId) || token.IsCancellationRequested)
            return;

        // The device view model can be null for a component that is not a session device;
        // connection then still proceeds, but no status is shown.
        var device = SessionDevices.FirstOrDefault(d => d.Id == audioComponentId);

        // An already active component is reused, and acquisition happens only when none exists.
        var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == audioComponentId);
        if (component == null)
        {
            var registration = _audioComponentRegistry.FindRegistrationById(audioComponentId);
            if (registration == null)
                return;

            try
            {
                component = await AcquireForBrowsingAsync(registration).ConfigureAwait(false);

                var saved = _favoriteDevicesService.GetFavoriteDevices()
                    .FirstOrDefault(f => f.Id == audioComponentId);
                // Unlike session start, which fills only an empty hostname and prefers the
                // registration's host, this overwrites the hostname whenever the favorite has one.
                if (component is INetworkedAudioComponent net && saved != null && !string.IsNullOrEmpty(saved.HostName))
                    net.Hostname = saved.HostName;

                if (device != null)
                    device.Status = component.Status;
            }
            catch (Exception)
            {
                return;
            }
        }

        // Connecting and connected components return here; only NotConnected drives a connection.
        if (component.Status != AudioComponentStatus.NotConnected)
            return;

        // Disconnected &#x2014; show the connecting indicator and drive connection
        if (device != null)
            device.Status = AudioComponentStatus.Connecting;

        await ConnectComponentAsync(component, token).ConfigureAwait(false);
    }

    // Session device handling: include/exclude preferences, device inclusion toggling + reacquisition, and the per-play telemetry helpers.

    private void WireDevice(BrowsingSessionDeviceViewModel<TImage, TBrush> device)
    {
        // Seed from the persisted setting before subscribing, so loading it does not fire the
        // persist/exclude path.
        device.IsIncluded = IsDeviceIncludedSetting(device.Id);
        // Every later IsIncluded change, whether made by the user or set in code, runs the
        // persist, release or reacquire and refresh path.
        device.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BrowsingSessionDeviceViewModel<TImage, TBrush>.IsIncluded))
                OnToggleDeviceInclusion(device);
        };
    }

    private bool IsDeviceIncludedSetting(string deviceId)
    {
        var raw = _userSettings.GetValue(SourceInclusionSettingsPath, deviceId);
        // Only a stored "False" excludes a device: null gives true, "abc" gives true, and "false"
        // gives false.
        return raw == null || !bool.TryParse(raw, out var parsed) || parsed;
    }

    private void SaveDeviceIncludedSetting(string deviceId, bool isIncluded)
    {
        // bool.ToString writes "True" or "False", which IsDeviceIncludedSetting parses back.
        _userSettings.SetValue(SourceInclusionSettingsPath, deviceId, isIncluded.ToString());
    }

    // Called when the user flips a session device's include toggle. Persists the choice, then releases
    // an excluded device's held connection, or re-acquires it when included again. Finally refreshes
    // the visible browse view or re-runs the active search against the new set.
    private void OnToggleDeviceInclusion(BrowsingSessionDeviceViewModel<TImage, TBrush>? device)
    {
        if (device == null)
            return;

        SaveDeviceIncludedSetting(device.Id, device.IsIncluded);
        _usageTelemetry.Track("media-browser", device.IsIncluded ? "source-included" : "source-excluded", null, null, null);
        if (device.IsIncluded)
            _ = ReacquireDeviceAsync(device);
        else if (_deviceSession.Release(device.Id))
            device.Status = AudioComponentStatus.NotConnected;

        // A visible browse panel takes precedence; the search reruns only when the search panel is
        // visible and a search has already been made.
        if (IsBrowsePanelVisible)
            RefreshCurrentBrowseView();
        else if (IsSearchPanelVisible && HasSearched)
            _ = ExecuteSearchAsync();
    }

    private void TrackMediaPlayback(string origin, PlaybackAction action, string contentType, string? platform, string result)
    {
        // For example, origin "search" with AddToQueue gives the event "search-add-to-queue", and
        // a null platform is recorded as "platform:unknown".
        _usageTelemetry.Track(
            "media-browser",
            $"{origin}-{PlaybackActionName(action)}",
            $"type:{contentType.ToLowerInvariant()};platform:{(string.IsNullOrWhiteSpace(platform) ? "unknown" : platform)}",
            null,
            result);
    }

    /// <summary>
    /// Any action not listed maps to "other".
    /// </summary>
    static private string PlaybackActionName(PlaybackAction action) => action switch
    {
        PlaybackAction.PlayNow => "play-now",
        PlaybackAction.PlayNext => "play-next",
        PlaybackAction.AddToQueue => "add-to-queue",
        _ => "other",
    };

    /// <summary>
    /// Flags enum ToString joins names with ", ", so Tracks|Albums becomes "Tracks, Albums" and
    /// then "tracks+albums".
    /// </summary>
    private static string FilterName(SearchResultTypeFilter filter) =>
        filter.ToString().Replace(", ", "+", StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>
    /// Buckets a count for telemetry: 3 gives "2-4", 12 gives "10+", and zero or negative gives
    /// "0".
    /// </summary>
    private static string CountBucket(int count) => count switch
    {
        <= 0 => "0",
        1 => "1",
        <= 4 => "2-4",
        <= 9 => "5-9",
        _ => "10+",
    };

    private async Task ReacquireDeviceAsync(BrowsingSessionDeviceViewModel<TImage, TBrush> device)
    {
        // A device whose component is already active is left alone and its status is not touched.
        if (_audioComponentManager.ActiveComponents.Any(c => c.Id == device.Id))
            return;

        var registration = _audioComponentRegistry.FindRegistrationById(device.Id);
        if (registration == null)
            return;

        try
        {
            var component = await AcquireForBrowsingAsync(registration);

            var saved = _favoriteDevicesService.GetFavoriteDevices()
                .FirstOrDefault(f => f.Id == device.Id);
            // As in EnsureDeviceConnectedAsync, a favorite's saved hostname overwrites the
            // component's.
            if (component is INetworkedAudioComponent net && saved != null && !string.IsNullOrEmpty(saved.HostName))
                net.Hostname = saved.HostName;

            // The status is copied from the acquired component before any connect, so a device
            // that is already connected shows that at once.
            device.Status = component.Status;
            if (component.Status == AudioComponentStatus.NotConnected)
                await ConnectComponentAsync(component, _sessionCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    // After a device's inclusion toggles: reloads the category at the browse root, otherwise drops
    // results that belong to excluded devices.
    private void RefreshCurrentBrowseView()
    {
        // The first breadcrumb is the browse root; with no breadcrumbs there is nothing to
        // refresh.
        var navItem = BreadcrumbItems.FirstOrDefault();
        if (navItem == null)
            return;

        // At the root the whole category reloads; deeper levels are only pruned, so items from a
        // device that was just included appear only after navigating again.
        if (BreadcrumbItems.Count == 1)
            _ = LoadBrowseCategoryAsync(navItem.Id);
        else
        {
            var excludedIds = GetExcludedDeviceIds();
            // The matches are copied with ToList before removal so the collection is not changed
            // while it is being enumerated; items without a device id are always kept.
            foreach (var b in BrowseResults.Where(b => b.AudioComponentId != null && excludedIds.Contains(b.AudioComponentId)).ToList())
                BrowseResults.Remove(b);
            HasBrowseResults = BrowseResults.Count > 0;
            IsBrowseEmpty = BrowseResults.Count == 0;
            // For example, 3 remaining items give "3 items", and none give "No items found".
            BrowseStatusText = BrowseResults.Count <= 0 ? "No items found" : $"{BrowseResults.Count} items";
        }
    }

    private HashSet<string> GetExcludedDeviceIds() =>
        SessionDevices.Where(d => !d.IsIncluded).Select(d => d.Id).ToHashSet();

    #endregion
}
