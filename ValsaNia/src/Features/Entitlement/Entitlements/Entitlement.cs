namespace ValsaNia.Features.Entitlement.Entitlements;

/// <summary>
/// Represents an entitlement, which is a permission granted to a user to access certain features or content.
/// </summary>
internal abstract class Entitlement
{
    /// <summary>
    /// Protected so only typed subclasses can be created and collected together in one list.
    /// </summary>
    protected Entitlement() { }
}

/// <summary>
/// Represents an entitlement with a value of specified type.
/// </summary>
internal class Entitlement<T>(T value) : Entitlement
{
    /// <summary>
    /// Settable, so a holder of a cached entitlement can change what later readers see.
    /// </summary>
    public T Value { get; set; } = value;
}
