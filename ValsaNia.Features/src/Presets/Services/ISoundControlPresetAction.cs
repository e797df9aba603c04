using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.Services;

/// <summary>
/// A preset action that only sets sound controls; presets holding one can be run for their sound
/// controls alone.
/// </summary>
internal interface ISoundControlPresetAction : IAudioComponentSpecificPresetAction
{
}
