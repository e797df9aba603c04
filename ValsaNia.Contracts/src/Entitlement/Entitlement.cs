namespace ValsaNia.Contracts.Features.Entitlement;

/// <summary>
/// Rights that are granted. There are multiple entitlements per plugin, for different features.
/// </summary>
public abstract class Entitlement
{
}

/// <summary>
/// Rights that are granted with a value for the plugin.
/// </summary>
public class Entitlement<T>(T? value) : Entitlement
{
    /// <summary>
    /// Gets or sets the entitlement value.
    /// </summary>
    public T? Value { get; set; } = value;
}

/// <summary>
/// Extension methods for working with entitlements.
/// </summary>
public static class EntitlementExtensions
{
    /// <summary>
    /// Gets a specific entitlement type from the collection.
    /// </summary>
    /// <typeparam name="T">The entitlement type.</typeparam>
    /// <param name="entitlements">The collection of entitlements.</param>
    /// <returns>The entitlement of type <typeparamref name="T"/>.</returns>
    public static T GetEntitlement<T>(this IEnumerable<Entitlement> entitlements) where T : Entitlement
    {
        // Throws unless exactly one entitlement of type T is present; an extra or a missing entry
        // both fail.
        return entitlements.OfType<T>().Single();
    }
}
