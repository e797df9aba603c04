/*
 * Defines the hotkey command for raising the amplifier volume, and its handler. The command
 * supplies a fixed id, key, display name, category and a default binding of Ctrl+Alt+Shift plus
 * the OemPlus key. The handler works like the volume-down handler with a positive step. It finds
 * the controlled amplifier, picks the step by entitlement (the capability's minimum step or the
 * favorite device's VolumeStepDb) and passes it to the safe volume adjustment service.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands
{
    internal class TurnAmpVolumeUpCommand : IHotkeyCommand
    {
        public string Id => "EFBEB741-46C5-4164-AE6C-CDE244BA9B72";

        public string Key => "TurnAmpVolumeUpHotKey";

        public string DisplayName => "Turn volume up";

        /// <summary>
        /// A new Hotkey value is built on every read of this property.
        /// </summary>
        public Hotkey DefaultHotkey => new Hotkey(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, (uint)VirtualKey.OemPlus);

        public string CategoryDisplayName => "Amplifier controls";
    }

    /// <summary>
    /// Resolved per TurnAmpVolumeUpCommand; unlike volume down, the step is passed to the
    /// adjustment service unchanged.
    /// </summary>
    internal class TurnAmpVolumeUpCommandHandler : ICommandHandler<TurnAmpVolumeUpCommand>
    {
        private readonly ControlledAudioComponentResolver componentResolver;
        private readonly IFavoriteDevicesService favoriteDevicesService;
        private readonly IEntitlementService entitlementService;
        private readonly ISafeVolumeAdjustmentService safeVolumeAdjustmentService;
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;

        public TurnAmpVolumeUpCommandHandler(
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

        public async Task<IOperationResult?> Handle(TurnAmpVolumeUpCommand command)
        {
            IAudioComponent? amplifier = componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
            if (amplifier == null)
            {
                // With no amplifier the handler returns null instead of an operation result.
                return null;
            }

            FavoriteDevice favoriteSettings = favoriteDevicesService.GetFavoriteDeviceById(amplifier.Id);
            double volumeStepDb = await GetVolumeStepDb(favoriteSettings);

            // A positive step raises the volume; a step of 0 from the fallback below requests no
            // change.
            return await safeVolumeAdjustmentService.AdjustVolumeDb(amplifier, volumeStepDb);
        }

        private async Task<double> GetVolumeStepDb(FavoriteDevice favoriteSettings)
        {
            if (entitlementService.GetEntitlement<ConfigurableVolumeStepsEntitlement>().Value == false)
            {
                // The amplifier is resolved a second time here to reach its volume control
                // capability.
                IAudioComponent? amplifier = componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);

                IVolumeControlCapability? volumeControl = amplifier != null
                    ? capabilitiesProvider.GetCapabilitiesFor(amplifier).FindCapability<IVolumeControlCapability>()
                    : null;

                if (volumeControl == null)
                {
                    // No capability means no known minimum step, so 0 is returned.
                    return 0;
                }

                return await volumeControl.GetMinimumVolumeStepDb();
            }
            else
            {
                // With the entitlement on, the stored step is used directly: a VolumeStepDb of 2
                // passes +2 to AdjustVolumeDb.
                return favoriteSettings.VolumeStepDb;
            }


        }
    }
}
