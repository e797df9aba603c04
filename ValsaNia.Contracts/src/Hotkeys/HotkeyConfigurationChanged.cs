using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.Hotkeys;

/// <summary>
/// Is send when the system-wide hotkey bindings changed. Subscribers should re-register their hotkeys.
/// </summary>
public class HotkeyConfigurationChanged : INotification;
