/*
 * Capability contract for listing sound controls and for setting either a numeric value or a
 * chosen option by control id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

public interface ISoundControlCapability : ICapability
{
    Task<IReadOnlyList<SoundControl>> GetSoundControls(CancellationToken cancellationToken = default);

    Task SetSoundControlValue(string controlId, double value, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body returns a faulted task holding NotSupportedException instead of throwing
    /// synchronously, so implementers only override it when they support choices.
    /// </summary>
    Task SetSoundControlChoice(string controlId, string optionId, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("This device does not support choice controls."));
}
