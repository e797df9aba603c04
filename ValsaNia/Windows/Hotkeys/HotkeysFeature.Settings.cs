namespace ValsaNia.Features.Hotkeys;

/// <summary>
/// The key of the hotkeys tab of the settings pane (the part of HotkeysFeature that the other part names).
/// </summary>
internal partial class HotkeysFeature
{
    internal const string HotkeySettingsTabId = "hotkeys";
}
