namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// A component-owned safety / admission policy.
/// </summary>
public interface IAudioComponentControlGuard
{
    /// <summary>Active, automation-running control intents (volume, pointing).</summary>
    bool CanControl(string componentId);

    /// <summary>Selecting this component as a source.</summary>
    bool CanSelect(AudioComponentRegistration registration);

    /// <summary>
    /// When true, control should wait until the playback state is known.
    /// </summary>
    bool RequiresKnownPlaybackState { get; }

    /// <summary>
    /// When true, volume changes smaller than the component's minimum step should not be sent.
    /// </summary>
    bool EnforceMinimumVolumeStep { get; }
}
