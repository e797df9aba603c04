/*
 * Holds a scene with fixed display values for one dropdown entry; HasHotkey is false when the
 * hotkey text is null or empty.
 */
using ValsaNia.Contracts.Features.Scenes;

namespace ValsaNia.Features.Scenes.Controls;

internal class SceneDropdownItem(Scene scene, string? hotkeyText, string subtitle)
{
    public Scene Scene { get; } = scene;
    public string Name { get; } = scene.Name;
    public string? HotkeyText { get; } = hotkeyText;
    public string Subtitle { get; } = subtitle;
    public bool HasHotkey => !string.IsNullOrEmpty(HotkeyText);
}
