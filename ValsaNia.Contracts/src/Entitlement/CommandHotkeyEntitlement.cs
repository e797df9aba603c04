namespace ValsaNia.Contracts.Features.Entitlement;

/// <summary>
/// Entitlement for one command. If this entitlement has no value, the hotkey is disabled.
/// Default value is enabled, but license purchase could present other values.
/// </summary>
public class CommandHotkeyEntitlement(string commandKey, bool value) : Entitlement<bool>(value)
{
    /// <summary>
    /// Stored once at construction and exposed read-only.
    /// </summary>
    private string commandKey = commandKey;

    /// <summary>
    /// Gets the command key, i.e. "recoverSystemAudio".
    /// </summary>
    public string CommandKey => commandKey;
}

/// <summary>
/// Extension methods for working with command hotkey entitlements.
/// </summary>
public static class CommandHotkeyEntitlementExtensions
{
    /// <summary>
    /// Gets the command hotkey entitlement for the specified command key.
    /// </summary>
    /// <param name="entitlements">The collection of entitlements.</param>
    /// <param name="commandKey">The command key to find.</param>
    /// <returns>The matching command hotkey entitlement.</returns>
    public static CommandHotkeyEntitlement GetCommandHotkeyEntitlement(
        this IEnumerable<Entitlement> entitlements,
        string commandKey)
    {
        // Single throws when no entitlement matches the key and also when two share it, so each
        // command key must appear exactly once.
        return entitlements
            .OfType<CommandHotkeyEntitlement>()
            .Single(c => c.CommandKey == commandKey);
    }
}
