namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// Cross-plugin grouping labels for <see cref="IPresetAction.Category"/> — presets
/// cover the whole system, so actions and their settings UIs are organised by
/// which domain they act on rather than being floated freely.
/// </summary>
public static class PresetActionCategories
{
    /// <summary>
    /// Actions and triggers compare these labels as strings, so keep them identical to
    /// PresetTriggerCategories.
    /// </summary>
    public const string General = "General";
    public const string Amplifier = "Amplifier";
    public const string MusicPlayer = "Music Player";
}
