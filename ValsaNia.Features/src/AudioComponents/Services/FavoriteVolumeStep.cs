using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Features.Entitlement.Entitlements;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>Per-favorite volume step dB: effective entitlement state and the active control's minimum step.</summary>
internal static class FavoriteVolumeStep
{
    /// <summary>
    /// Both checks are needed: having the entitlement is not enough if its value is false.
    /// </summary>
    public static bool CanCustomize(IEntitlementService entitlements) =>
        entitlements.HasEntitlement<ConfigurableVolumeStepsEntitlement>()
        && entitlements.GetEntitlement<ConfigurableVolumeStepsEntitlement>().Value;

    /// <summary>
    /// Returns the configured step when the user has the entitlement; otherwise <see langword="null"/>.
    /// The stored <see cref="FavoriteDevice.VolumeStepDb"/> column is left untouched either way.
    /// </summary>
    public static double? ConfiguredStep(IEntitlementService entitlements, FavoriteDevice favorite) =>
        CanCustomize(entitlements)
            ? favorite.VolumeStepDb
            : null;

    /// <summary>
    /// Applies <see cref="ConfiguredStep"/> when allowed; otherwise returns the volume control's minimum step, or 0 when there is no volume control.
    /// </summary>
    public static Task<double> ForControlAsync(
        IEntitlementService entitlements,
        FavoriteDevice favorite,
        Func<IVolumeControlCapability?> findVolume)
    {
        var configuredStep = ConfiguredStep(entitlements, favorite);
        // A configured step is returned as stored, without being compared to the control's minimum
        // step.
        if (configuredStep.HasValue)
            return Task.FromResult(configuredStep.Value);

        // With no volume control found, the result is 0 dB.
        return findVolume()?.GetMinimumVolumeStepDb() ?? Task.FromResult(0d);
    }
}
