/*
 * Turns the controlled amplifier's volume down by one step. Handle finds the amplifier, looks up
 * its favorite-device settings, and passes the negated step to the safe volume adjustment service,
 * returning that service's result. The step size depends on an entitlement. Without configurable
 * volume steps it is the amplifier's minimum step from its volume control capability; with them it
 * is the VolumeStepDb stored in the favorite settings.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Entitlement.Entitlements;

namespace ValsaNia.Features.AudioComponents.Commands
{
    internal class TurnAmpVolumeDownCommandHandler : ICommandHandler<TurnAmpVolumeDownCommand>
    {
        private readonly ControlledAudioComponentResolver componentResolver;
        private readonly IFavoriteDevicesService favoriteDevicesService;
        private readonly IEntitlementService entitlementService;
        private readonly ISafeVolumeAdjustmentService safeVolumeAdjustmentService;
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;

        public TurnAmpVolumeDownCommandHandler(
            ControlledAudioComponentResolver componentResolver,
            IFavoriteDevicesService favoriteDevicesService,
            IEntitlementService entitlementService,
            ISafeVolumeAdjustmentService safeVolumeAdjustmentService,
            IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.componentResolver = componentResolver;
            this.favoriteDevicesService = favoriteDevicesService;
            this.entitlementService = entitlementService;
            this.safeVolumeAdjustmentService = safeVolumeAdjustmentService;
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public async Task<IOperationResult?> Handle(TurnAmpVolumeDownCommand command)
        {
            IAudioComponent? amplifier = componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
            if (amplifier == null)
            {
                // With no amplifier there is nothing to adjust, and the handler returns null
                // instead of a result.
                return null;
            }

            FavoriteDevice? favoriteSettings = favoriteDevicesService.GetFavoriteDeviceById(amplifier.Id);
            double volumeStepDb = await GetVolumeStepDb(favoriteSettings);

            // Negating the step turns a 0.5 dB step into a -0.5 dB adjustment.
            return await safeVolumeAdjustmentService.AdjustVolumeDb(
                amplifier,
                -volumeStepDb
            );
        }

        private async Task<double> GetVolumeStepDb(FavoriteDevice? favoriteSettings)
        {
            if (entitlementService.GetEntitlement<ConfigurableVolumeStepsEntitlement>().Value == false)
            {
                // The amplifier is resolved again here. With no amplifier or no volume control
                // capability the step is 0, so the adjustment is requested with a 0 dB change.
                IAudioComponent? amplifier = componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);

                IVolumeControlCapability? volumeControl = amplifier != null
                    ? capabilitiesProvider.GetCapabilitiesFor(amplifier).FindCapability<IVolumeControlCapability>()
                    : null;

                if (volumeControl == null)
                {
                    return 0;
                }

                return await volumeControl.GetMinimumVolumeStepDb();
            }
            else
            {
                // With the entitlement on, the user's configured step from the favorite-device
                // settings is used instead of the device minimum.
                return favoriteSettings.VolumeStepDb;
            }


        }
    }
}
