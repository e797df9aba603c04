/*
 * Builds the Dirac preset-selection capability for qualifying audio components and caches the
 * result per component instance. GetCapabilitiesFor looks the component up in a
 * ConditionalWeakTable, so CreateCapabilities runs once for each live component and the entry can
 * be collected along with it. Only networked components whose runtime type name is exactly
 * "BluOSAudioComponent" get a capability, and their model string picks between the NAD AVR variant
 * and the general one. Services are resolved from the provider when a capability is first built,
 * not in the constructor.
 */
using System;
using System.Runtime.CompilerServices;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.NadAvr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin.Features.Dirac;

/// <summary>
/// Provides Dirac capabilities for BluOS players.
/// </summary>
internal class DiracAudioComponentCapabilitiesProvider : IProvideAudioComponentCapabilities
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DiracAudioComponentCapabilitiesProvider"/> class.
    /// </summary>
    public DiracAudioComponentCapabilitiesProvider(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        this._capabilities = new ConditionalWeakTable<IAudioComponent, ICapability[]>();
    }

    /// <summary>
    /// Gets the capabilities for the specified audio component.
    /// </summary>
    /// <param name="audioComponent">The audio component to get capabilities for.</param>
    /// <returns>An array of capabilities for the specified audio component.</returns>
    public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
    {
        // GetValue calls CreateCapabilities only when no entry exists, so repeat calls for the
        // same instance return the same cached array, empty arrays included.
        return _capabilities.GetValue(audioComponent, CreateCapabilities);
    }

    private ICapability[] CreateCapabilities(IAudioComponent audioComponent)
    {
        if (audioComponent is INetworkedAudioComponent networkedAudioComponent)
        {
            // The match is on the exact runtime type name, so a subclass or any other type name
            // gets no capability.
            if (audioComponent.GetType().Name == "BluOSAudioComponent")
            {
                var notificationService = serviceProvider.GetRequiredService<INotificationService>();
                var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
                var usageTelemetry = serviceProvider.GetRequiredService<IUsageTelemetry>();
                // Both variants take the same dependencies; only the result of
                // NadAvrModelDetector.IsNadAvrModel on the component's Model decides which one is
                // built.
                IDiracPresetSelectionCapability diracPresetSelectionCapability = !NadAvrModelDetector.IsNadAvrModel(networkedAudioComponent.Model)
                    ? new DiracPresetSelectionCapability(networkedAudioComponent, notificationService, loggerFactory, usageTelemetry)
                    : new NadAvrDiracPresetSelectionCapability(networkedAudioComponent, notificationService, loggerFactory, usageTelemetry);

                return [diracPresetSelectionCapability];
            }
        }

        // The empty array is cached too, so a non-qualifying instance is not re-examined on later
        // calls.
        return [];
    }

    private readonly ConditionalWeakTable<IAudioComponent, ICapability[]> _capabilities;
    private IServiceProvider serviceProvider;

}
