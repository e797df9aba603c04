/*
 * Hotkey-configuration-changed notification that the configuration service publishes after each
 * settings write.
 */
namespace ValsaNia.Features.Hotkeys.Notifications;

public class HotkeyConfigurationChanged : Contracts.Features.Hotkeys.HotkeyConfigurationChanged
{
}
