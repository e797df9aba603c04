/*
 * Declares typed entitlements: integer caps on presets and favourite devices, and a flag for
 * configurable volume steps.
 */
namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

internal class MaxNofPresetsEntitlement(int value) : Entitlement<int>(value)
{
}

internal class MaxNofFavoriteDevicesEntitlement(int value) : Entitlement<int>(value)
{
}

internal class ConfigurableVolumeStepsEntitlement(bool value) : Entitlement<bool>(value)
{
}
