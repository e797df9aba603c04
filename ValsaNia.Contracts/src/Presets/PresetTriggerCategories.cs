namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// Cross-plugin grouping labels for <see cref="IPresetTrigger.Category"/> — mirrors
/// <see cref="PresetActionCategories"/> so triggers and the actions they pair with
/// share the same buckets.
/// </summary>
public static class PresetTriggerCategories
{
    /// <summary>
    /// Must stay identical to PresetActionCategories so each trigger lands in the same bucket as
    /// its actions.
    /// </summary>
    public const string General = "General";
    public const string Amplifier = "Amplifier";
    public const string MusicPlayer = "Music Player";
}
