namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// The three sound control adjustments the sound control monitor responds to.
/// </summary>
internal enum SoundControlAdjustment
{
    /// <summary>
    /// Increase and Decrease step the value; Toggle flips it.
    /// </summary>
    Increase,
    Decrease,
    Toggle
}
