/*
 * Gives a Dirac preset selection capability to audio components that qualify. Other components get
 * none. It returns an empty array for any component that is not networked or whose type name does
 * not match. A matching component gets one capability, chosen by whether its model is a NAD AVR.
 */
using System;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.DiracPlugin.Features.Dirac.NadAvr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin.Features.Dirac;

internal class DiracAudioComponentCapabilitiesProvider : IProvideAudioComponentCapabilities
{
    readonly IServiceProvider _serviceProvider;

    public DiracAudioComponentCapabilitiesProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
    {
        // The check compares the runtime type name as a plain string. A subclass or a renamed type
        // returns no capability.
        if (audioComponent is INetworkedAudioComponent networkedAudioComponent
            && audioComponent.GetType().Name == "BluOSAudioComponent")
        {
            // Services are resolved from the stored provider on each matching call, not held as
            // fields.
            var notificationService = _serviceProvider.GetRequiredService<INotificationService>();
            var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
            var telemetry = _serviceProvider.GetRequiredService<IUsageTelemetry>();

            // Both types take the same arguments. Only the model check decides between the NAD AVR
            // variant and the general one.
            IDiracPresetSelectionCapability diracPresetCapability = 
                NadAvrModelDetector.IsNadAvrModel(audioComponent.Model)
                    ? new NadAvrDiracPresetSelectionCapability(
                        networkedAudioComponent, 
                        notificationService, 
                        loggerFactory, 
                        telemetry)
                    : new DiracPresetSelectionCapability(
                        networkedAudioComponent,
                        notificationService,
                        loggerFactory,
                        telemetry);

            return [diracPresetCapability];
        }
        return [];
    }
}
