/*
 * Query helpers over a capability sequence that look only at enabled capabilities of a requested
 * type; a null sequence yields default or false.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public static class ICapabilityExtensions
{
    public static TCapability? FindCapability<TCapability>(this IEnumerable<ICapability>? capabilities)
        where TCapability : ICapability
    {
        if (capabilities == null) return default;

        // Disabled capabilities of the type are skipped rather than ending the search, so the
        // result is the first enabled match, or default if none.
        return capabilities
            .OfType<TCapability>()
            .FirstOrDefault(capability => capability.CapabilityEnabled);
    }
    
    public static bool HasCapability<TCapability>(this IEnumerable<ICapability>? capabilities)
        where TCapability : ICapability
    {
        if (capabilities == null) return false;

        return capabilities
            .OfType<TCapability>()
            .Any(capability => capability.CapabilityEnabled);
    }
}
