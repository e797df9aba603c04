/*
 * Defines a boolean entitlement tied to a single command key, plus a lookup by that key. The
 * lookup uses Single, so it throws unless exactly one hotkey entitlement has that key.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Features.Entitlement.Entitlements;

/// <summary>
/// Entitlement to use a specific command in hotkeys.
/// </summary>
internal class CommandHotkeyEntitlement(string commandKey, bool value) : Entitlement<bool>(value)
{
    public string CommandKey => commandKey;
}

internal static class CommandHotkeyEntitlementExtensions
{
    public static CommandHotkeyEntitlement GetCommandHotkeyEntitlement(this IEnumerable<Entitlement> entitlements, string commandKey)
    {
        return entitlements.OfType<CommandHotkeyEntitlement>().Single(c => c.CommandKey == commandKey);
    }
}
