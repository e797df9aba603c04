using System;
using System.Collections.Generic;

namespace ValsaNia.Features.ApplicationFeatures.Modes;

/// <summary>
/// Tracks the application's chrome-level Modes (Speaker Control, System, and who
/// knows what else we'll add over time) and which one is currently active. Each
/// Mode owns its own page + panel content via lazy factories, so the registry
/// caches those lazily and hands aggregated lists to the chrome.
/// </summary>
public interface IApplicationModeRegistry
{
    /// <summary>Snapshot of all currently registered Modes, ordered by <see cref="IApplicationMode.Order"/>.</summary>
    IReadOnlyList<IApplicationMode> Modes { get; }

    /// <summary>The active Mode, or <c>null</c> if none are registered yet.</summary>
    IApplicationMode? ActiveMode { get; }

    /// <summary>
    /// Carries the old and new mode when the active mode switches.
    /// </summary>
    event EventHandler<ModeChangedEventArgs>? ActiveModeChanged;

    /// <summary>
    /// Raised when modes are registered or unregistered, so consumers should re-read the Modes
    /// snapshot.
    /// </summary>
    event EventHandler? ModesChanged;

    void Register(IApplicationMode mode);

    void Unregister(string id);

    /// <summary>
    /// The payload is passed through to the newly activated mode's content.
    /// </summary>
    void Activate(string id, object? payload = null);

    void Activate(IApplicationMode mode, object? payload = null);
}

public interface IModeContentInitializer
{
    /// <summary>
    /// Receives the payload given to Activate, which may be null.
    /// </summary>
    void OnActivated(object? payload);
}
