/*
 * When the application starts, this runs every discovery service from the active features once and
 * in parallel, within a ten-second window. It matches each component found against a snapshot of
 * the favorites. Each detected address change is applied on the dispatcher: the favorite is
 * updated, saved, and its connection is told. The changes that were applied are then shown
 * together in one presentation call. Activate must come before the startup notification can
 * arrive. Deactivate or Dispose cancels both the scan and any reconciliation that has not started
 * yet.
 */
using System.Collections.Concurrent;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Telemetry;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.ConnectionManagement.Services;

internal sealed class StartupDeviceDiscoveryService(
    IFeatureManager featureManager,
    IFavoriteDevicesService favoriteDevicesService,
    IConnectionManager connectionManager,
    INotificationService notificationService,
    IDispatcherService dispatcherService,
    IConnectionRecoveryPresentation presentation,
    ILogger<StartupDeviceDiscoveryService> logger,
    IUsageTelemetry usageTelemetry)
    : INotificationListner<ApplicationStartedNotification>, IDisposable
{
    private int _hasStarted;
    private CancellationTokenSource _lifetimeCancellation = new();

    public void Activate()
    {
        // A lifetime cancelled by an earlier Deactivate is replaced, so reactivation gets a token
        // that is not already cancelled.
        if (_lifetimeCancellation.IsCancellationRequested)
        {
            _lifetimeCancellation.Dispose();
            _lifetimeCancellation = new CancellationTokenSource();
        }

        notificationService.RegisterListener(this, true);
    }

    public void Deactivate()
    {
        notificationService.UnregisterListener(this);
        _lifetimeCancellation.Cancel();
    }

    public Task HandleNotification(ApplicationStartedNotification notification)
    {
        // The flag is never reset, so discovery runs at most once per instance, even across
        // several Activate and Deactivate cycles.
        if (Interlocked.Exchange(ref _hasStarted, 1) != 0)
        {
            return Task.CompletedTask;
        }

        return DiscoverAndReconcileAsync(_lifetimeCancellation.Token);
    }

    private async Task DiscoverAndReconcileAsync(CancellationToken cancellationToken)
    {
        var favorites = favoriteDevicesService.GetFavoriteDevices();
        // Distinct keeps a service that several features expose from being run twice.
        var discoveryServices = featureManager.GetAllActiveFeatures()
            .OfType<IProvideDiscoveryServices>()
            .SelectMany(provider => provider.GetAllAudioComponentDiscoveryServices())
            .Distinct()
            .ToArray();
        logger.LogInformation(
            "Starting automatic device discovery with {DiscoveryServiceCount} service(s)",
            discoveryServices.Length);

        using var scanCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The scan token also cancels on shutdown through the link. Reconciliation uses only the
        // lifetime token, so the scan timeout does not cut off work that has already started.
        scanCancellation.CancelAfter(TimeSpan.FromSeconds(10));
        var detectedFavoriteIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        var reconciliationTasks = new ConcurrentBag<Task<DeviceIpAddressChange?>>();
        var discoveredCount = 0;

        await Task.WhenAll(discoveryServices.Select(service => RunDiscoverySafelyAsync(
            service,
            (_, registration) =>
            {
                // Components reported after the window closes are ignored and are not counted.
                if (scanCancellation.IsCancellationRequested)
                {
                    return;
                }

                Interlocked.Increment(ref discoveredCount);
                // TryAdd makes sure each favorite is reconciled at most once, even when several
                // services report the same device concurrently.
                if (!DeviceAddressChangeDetector.TryDetect(
                        favorites,
                        registration,
                        out var detected) ||
                    detected is null ||
                    !detectedFavoriteIds.TryAdd(detected.FavoriteDeviceId, 0))
                {
                    return;
                }

                // Reconciliation runs on the dispatcher, not on the discovery callback's thread.
                reconciliationTasks.Add(dispatcherService.InvokeAsync(
                    () => ReconcileAddressChangeAsync(detected, cancellationToken)));
            },
            scanCancellation.Token)));
        // The outcome is "found" if any component arrived within the window, whether or not an
        // address changed.
        PricingTelemetry.TrackBaseline(usageTelemetry, "device_discovery_completed", "startup",
            discoveredCount > 0 ? "found" : "none");
        // Skipped reconciliations return null and are filtered out here; the rest are sorted by
        // display name for presentation.
        var changes = (await Task.WhenAll(reconciliationTasks.ToArray()))
            .OfType<DeviceIpAddressChange>()
            .OrderBy(change => change.Device.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        if (changes.Length == 0 || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        await dispatcherService.InvokeAsync(() => presentation.ShowAddressChangesAsync(changes));
    }

    private async Task<DeviceIpAddressChange?> ReconcileAddressChangeAsync(
        DetectedDeviceAddressChange detected,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        // The favorite is looked up again because the startup snapshot may be stale; StillApplies
        // drops the change if the stored address has moved since detection.
        var favorite = favoriteDevicesService.FindFavoriteDeviceById(detected.FavoriteDeviceId);
        if (favorite is null || !DeviceAddressChangeDetector.StillApplies(favorite, detected))
        {
            return null;
        }

        // The favorite is saved before the connection manager is told, so a connection that
        // restarts finds the new address already stored.
        favorite.HostName = detected.NewIpAddress;
        favoriteDevicesService.UpdateFavoriteDevice(favorite);
        var connectionRestarted = await connectionManager.ApplyDeviceAddressChangeAsync(
            favorite.Id,
            detected.NewIpAddress);
        logger.LogInformation(
            "Updated device {DeviceId} from {OldIpAddress} to {NewIpAddress}; connection restarted: {ConnectionRestarted}",
            favorite.Id,
            detected.OldIpAddress,
            detected.NewIpAddress,
            connectionRestarted);

        return new DeviceIpAddressChange(
            favorite,
            detected.OldIpAddress,
            detected.NewIpAddress,
            connectionRestarted);
    }

    private async Task RunDiscoverySafelyAsync(
        IAudioComponentDiscoveryService discoveryService,
        Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound,
        CancellationToken cancellationToken)
    {
        try
        {
            await discoveryService.StartNewDiscoveryAsync(
                onComponentFound,
                _ => { },
                cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Application shutdown or the bounded startup window won; not an error.
        }
        catch (Exception ex)
        {
            // Logging instead of rethrowing keeps one failing service from faulting the
            // Task.WhenAll over all the services.
            logger.LogWarning(ex, "Startup discovery service {DiscoveryService} failed", discoveryService.GetType().FullName);
        }
    }

    public void Dispose()
    {
        // Deactivate unregisters the listener and cancels the lifetime before the token source is
        // disposed.
        Deactivate();
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }
}
