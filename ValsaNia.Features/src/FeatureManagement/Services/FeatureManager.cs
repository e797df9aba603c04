using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Entitlement;
using System.Linq;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.LicenseManagement.Notifications;

namespace ValsaNia.Features.FeatureManagement.Services;

internal class FeatureManager : IFeatureManager
    , INotificationListner<LicenseUpdatedNotification>
{
    private readonly IServiceProvider _serviceProvider;
    private readonly FeatureSelection? _selection;
    private List<IFeature>? _features;
    private readonly List<IFeature> _activeFeatures = new();

    public FeatureManager(IServiceProvider serviceProvider,
                          INotificationService notificationService,
                          FeatureSelection? selection = null)
    {
        this._serviceProvider = serviceProvider;
        this._selection = selection;
        notificationService.RegisterListener(this, false);
    }

    /// <summary>
    /// Built lazily on first use; the double null check lets later reads skip the lock.
    /// </summary>
    private List<IFeature> Features
    {
        get
        {
            if (this._features == null)
            {
                lock (this)
                {
                    this._features ??= [.. this._serviceProvider.GetServices<IFeature>()
                        .Where(f => this._selection?.Supports(f) ?? true)];
                }
            }

            return this._features;
        }
    }

    public async Task Onboard(IFeature feature)
    {
        if (this._selection != null && !this._selection.Supports(feature))
        {
            return;
        }

        // The Features list itself serves as the lock for both it and _activeFeatures.
        lock (this.Features)
        {
            if (this._activeFeatures.Contains(feature))
            {
                return;
            }

            if (!this.Features.Contains(feature))
            {
                this.Features.Add(feature);
            }
        }

        // Activation happens outside the lock because ActivateAsync is awaited.
        await this.ActivateFeature(feature);
    }

    private async Task ActivateFeature(IFeature feature)
    {
        // Only entitled features are activated; an ungated feature is always entitled.
        var activateFeature = this.IsEntitledTo(feature);
        if (activateFeature)
        {
            await feature.ActivateAsync();
        }

        lock (this.Features)
        {
            if (activateFeature)
            {
                this._activeFeatures.Add(feature);
            }
        }
    }

    private bool IsEntitledTo(IFeature feature)
    {
        return feature is not IEntitlementGatedFeature gatedFeature ||
            gatedFeature.IsEntitled(this._serviceProvider.GetRequiredService<IEntitlementService>());
    }

    public async Task Remove(IFeature feature)
    {
        bool wasActive;
        lock (this.Features)
        {
            wasActive = this._activeFeatures.Contains(feature);

            Features.Remove(feature);
            this._activeFeatures.Remove(feature);
        }

        if (wasActive)
        {
            await feature.DeactivateAsync();
        }
    }

    /// <summary>
    /// Determines whether a feature with the specified type name is registered with the feature manager.
    /// </summary>
    /// <param name="typeName">The fully qualified name of the feature type to check for registration.</param>
    /// <returns><see langword="true"/> if a feature with the specified type name is registered; otherwise, <see
    /// langword="false"/>.</returns>
    internal bool HasRegisteredFeature(string typeName)
    {
        lock (Features)
        {
            return Features.Any(feature => feature.GetType().FullName == typeName);
        }
    }

    /// <summary>
    /// Retrieves an array of all currently active features managed by the feature manager.
    /// </summary>
    /// <remarks>The returned array reflects the state of the feature manager at the time of the call. Changes
    /// to the active features after the method returns are not reflected in the array. This method is thread-safe.</remarks>
    /// <returns>An array of <see cref="IFeature"/> representing all active features. The array is empty if there are no
    /// active features.</returns>
    public IFeature[] GetAllActiveFeatures()
    {
        lock (Features)
        {
            return [.. _activeFeatures];
        }
    }

    /// <summary>
    /// Refreshes gated features.
    /// </summary>
    /// <returns>A task.</returns>
    public async Task RefreshGatedFeaturesAsync()
    {
        IFeature[] gatedFeatures;
        lock (Features)
        {
            gatedFeatures = [.. Features.OfType<IEntitlementGatedFeature>().Cast<IFeature>()];
        }

        foreach (var feature in gatedFeatures)
        {
            bool active;
            lock (Features)
            {
                active = _activeFeatures.Contains(feature);
            }

            // Entitlement is checked without the lock, so state can change between the snapshot
            // and the activate or deactivate call.
            var entitled = IsEntitledTo(feature);
            if (entitled && !active)
            {
                await ActivateFeature(feature);
            }

            if (!entitled && active)
            {
                lock (Features)
                {
                    // Removed from the active list before deactivation, so concurrent readers stop
                    // seeing it as active.
                    _activeFeatures.Remove(feature);
                }
                await feature.DeactivateAsync();
            }
        }
    }

    public async Task HandleNotification(LicenseUpdatedNotification notification)
    {
        IFeature[] featuresToReevaluate;
        IFeature[] activeFeatures;
        lock (this.Features)
        {
            // Snapshots are taken and the active list cleared under one lock, then every feature
            // is deactivated and re-evaluated against the new license.
            activeFeatures = [.. this._activeFeatures.Distinct()];
            featuresToReevaluate = [.. this.Features.Distinct()];
            this._activeFeatures.Clear();
        }

        foreach (var feature in activeFeatures)
        {
            await feature.DeactivateAsync();
        }

        foreach (var feature in featuresToReevaluate)
        {
            await this.ActivateFeature(feature);
        }
    }
}
