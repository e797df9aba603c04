using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// For PresetActions that target several audio components at once
/// (e.g. muting every realtime music zone). Covers both components bound in
/// the settings (EachBoundComponent) and the preset's playback group
/// (CompanionComponents). Callers consolidate the ids via
/// <c>PresetActionDescriptionFormatter.GetAllAudioComponentIds</c>.
/// </summary>
public interface IMultiComponentPresetAction : IAudioComponentSpecificPresetAction, IPresetAction
{
    /// <summary>
    /// Inherits the single-id GetAudioComponentId as well, so callers merge both results through
    /// the formatter rather than reading just one.
    /// </summary>
    IEnumerable<string> GetAudioComponentIds(PresetActionSettings actionSettings);
}
