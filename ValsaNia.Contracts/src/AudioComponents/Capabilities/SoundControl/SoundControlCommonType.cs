namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

/// <summary>
/// Common sound controls, so that callers can ask for "the bass control"
/// without knowing its id on any particular model.
/// </summary>
public enum SoundControlCommonType
{
    /// <summary>The umbrella: a control set as a whole, asked for when there is no single more specific one.</summary>
    ToneControls,
    /// <summary>
    /// Controls asked for by their common role rather than their model-specific id.
    /// </summary>
    Bass,
    Treble,
    Balance,
}
