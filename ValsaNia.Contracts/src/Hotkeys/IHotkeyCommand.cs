using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.Hotkeys.Services;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Hotkeys;

/// <summary>
/// Bridge contract so per-service command support plugins (e.g.
/// ValsaNia.UPnP.Plugin's UPnpServiceCommands) can register their
/// commands into the Hotkeys plugin's shortcut list without referencing
/// ValsaNia.Plugins.Hotkeys directly. The Hotkeys plugin injects
/// IEnumerable&lt;IHotkeyCommand&gt; at construction time, and any class
/// implementing this interface that is registered as a service in the
/// container becomes a contributor.
/// <para/>
/// The bridge is intentionally narrow: Key and DefaultHotkey are the only
/// abstractions the Hotkeys plugin needs from a command — IBindableCommand
/// already exposes Id, DisplayName, Category, and TargetComponentId.
/// New hotkey contributors (Plugin.Denon, future Plugin.X) implement this
/// interface to plug into the cross-plugin shortcut surface.
/// </summary>
public interface IHotkeyCommand : IBindableCommand
{
    /// <summary>
    /// Stable invariant identifier used as the persistence key in the
    /// Hotkeys UserSetting (e.g. "UPnp.AVTransport.Play"). This is NOT
    /// the localized display name shown to users — that lives in
    /// <see cref="ICommand.DisplayName"/>.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// The hotkey this command ships with when the user has not yet
    /// remapped. Used on first-run and whenever the chord persisted under
    /// <see cref="Key"/> is missing or can't be parsed.
    /// </summary>
    Hotkey DefaultHotkey { get; }
}
