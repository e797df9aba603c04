/*
 * Returns the one entitlement of type T. Single throws if there is none, or more than one, of that
 * type.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Features.Entitlement.Entitlements;

using ValsaNia.Contracts.Features.Entitlement;

internal static class EntitlementExtensions
{
    public static T GetEntitlement<T>(this IEnumerable<Entitlement> entitlements) where T : Entitlement
    {
        return entitlements.OfType<T>().Single();
    }
}
