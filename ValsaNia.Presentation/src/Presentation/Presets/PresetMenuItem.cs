/*
 * Turns a preset into a menu row whose subtitle counts its actions and names the distinct device
 * categories they touch, for example "2 steps · Amplifier, Music Player".
 */
using System;
using System.Linq;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Presentation.Presets;

/// <summary>
/// Display model for one preset in a menu.
/// </summary>
public sealed record PresetMenuItem(
    string Id,
    string Name,
    string Subtitle,
    string HotkeyText)
{
    public bool HasHotkey => !string.IsNullOrEmpty(HotkeyText);

    public static PresetMenuItem From(Preset preset, string hotkeyText)
    {
        var steps = preset.Actions.Count;
        // Action types matching neither keyword map to null and are dropped by OfType; the
        // remaining names keep first-seen order.
        var targets = preset.Actions
            .Select(action => Category(action.Type))
            .OfType<string>()
            .Distinct()
            .ToArray();
        var subtitle = $"{steps} {(steps == 1 ? "step" : "steps")}";
        if (targets.Length > 0)
        {
            subtitle += " · " + string.Join(", ", targets);
        }
        return new PresetMenuItem(preset.Id, preset.Name, subtitle, hotkeyText);
    }

    static string? Category(string actionType)
    {
        // Amplifier is tested first, so a type containing both words counts as Amplifier.
        if (actionType.Contains("Amplifier", StringComparison.OrdinalIgnoreCase))
        {
            return "Amplifier";
        }
        if (actionType.Contains("Player", StringComparison.OrdinalIgnoreCase))
        {
            return "Music Player";
        }
        return null;
    }
}
