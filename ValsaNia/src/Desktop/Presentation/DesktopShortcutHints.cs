/*
 * Turns commands into shortcut hint text by mapping each command to an action key and looking that
 * key up in a table of formatted gestures from the global shortcut service. The table is rebuilt
 * at construction and when either shortcut-related setting changes. Changed is then raised on the
 * UI thread so that bound hints resolve again.
 */
using System.Windows.Input;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Settings;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Mac.Controls.Commands;

namespace ValsaNia.Desktop.Presentation;

/// <summary>Keeps command shortcut hints synchronized with the global shortcut settings.</summary>
internal sealed class DesktopShortcutHints : IDisposable
{
    private readonly JsonUserSettings settings; private readonly GlobalShortcutService shortcuts;
    private readonly Dictionary<ICommand, string> actions;
    private IReadOnlyDictionary<string, string> bindings = new Dictionary<string, string>();
    public event Action? Changed;

    public DesktopShortcutHints(JsonUserSettings settings, GlobalShortcutService shortcuts,
        DesktopViewModel desktop)
    {
        this.settings = settings; this.shortcuts = shortcuts;
        // Desktop commands are keyed by instance, so only these exact command objects resolve to
        // built-in action keys.
        actions = new()
        {
            [desktop.VolumeDown] = "volume-down", [desktop.VolumeUp] = "volume-up", [desktop.Mute] = "mute",
            [desktop.PlayPause] = "play-pause", [desktop.Previous] = "previous",
            [desktop.Next] = "next", [desktop.OpenSettings] = "open-settings"
        };
        settings.OnUserSettingChanged += SettingChanged; Refresh();
    }

    public string? Resolve(ICommand? command, object? parameter)
    {
        // Service commands use "command:" plus their id; any other command must be one of the
        // known desktop instances, or the key stays null.
        string? key = command is ServiceCommand service ? "command:" + service.CommandId
            : command is not null && actions.TryGetValue(command, out var action) ? action : null;
        if (key is not null && bindings.TryGetValue(key, out var hint)) return hint;
        // When the direct key has no binding, a fixed table maps certain service command ids to
        // built-in action keys, so such a command can still show, for example, the hint bound to
        // "mute".
        string? fallback = command is ServiceCommand service2 ? service2.CommandId switch
        {
            "9D612C1E-A033-4CFB-BB75-95F32BE8C28B" => "volume-down", "EFBEB741-46C5-4164-AE6C-CDE244BA9B72" => "volume-up",
            "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7" => "mute", "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6" => "play-pause",
            "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9" => "previous", "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8" => "next", _ => null
        } : null;
        return fallback is not null && bindings.TryGetValue(fallback, out var fallbackHint) ? fallbackHint : null;
    }

    private void SettingChanged(string name, string value)
    {
        if (name is "GlobalShortcuts.v1" or "EnableHotkeys") Refresh();
    }

    private void Refresh()
    {
        // Disabled shortcuts give an empty table, so every Resolve returns null; GroupBy keeps the
        // first gesture for each action, so repeated action ids cannot make ToDictionary throw.
        bindings = shortcuts.Enabled ? shortcuts.GetBindings().GroupBy(binding => binding.ActionId)
            .ToDictionary(group => group.Key, group => HotkeysSettingsViewModel.FormatGesture(group.First().Gesture))
            : new Dictionary<string, string>();
        Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    /// <summary>
    /// Clearing Changed drops subscribers, so a notification that is already posted invokes
    /// nothing.
    /// </summary>
    public void Dispose() { settings.OnUserSettingChanged -= SettingChanged; Changed = null; }
}
