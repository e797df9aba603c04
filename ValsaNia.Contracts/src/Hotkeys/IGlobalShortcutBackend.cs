using System;

namespace ValsaNia.Contracts.Features.Hotkeys;

/// <summary>
/// The Hotkeys plugin ships a real implementation (e.g. a
/// Windows RegisterHotKey P/Invoke backend, a macOS CGEventTap backend) and
/// registers it from its Initialize(). The host resolves this to null unless
/// the plugin is installed, so command dispatch works fine without a backend —
/// only the system-wide chord would be inert.
/// </summary>
public interface IGlobalShortcutBackend : IDisposable
{
    /// <summary>
    /// Disposing the returned handle unregisters this one chord; disposing the backend itself
    /// releases all of them.
    /// </summary>
    IDisposable Register(ShortcutGesture gesture, Action pressed);
}
