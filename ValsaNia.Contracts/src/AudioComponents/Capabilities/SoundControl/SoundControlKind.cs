namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

/// <summary>
/// The shape of value a sound control carries. The kind is a vocabulary the application owns, rather than
/// what any one amplifier reports: a component maps its own reading — whatever it is — onto one of these.
/// </summary>
public enum SoundControlKind
{
    /// <summary>
    /// A numeric value within a range.
    /// </summary>
    Range,
    /// <summary>
    /// An on or off value.
    /// </summary>
    Toggle,
    /// <summary>One of a named set of options; the component owns that set.</summary>
    Choice
}
