/*
 * Entry for one control on an audio component's card. It holds factories that build a view model
 * and a typed control when invoked, rather than instances, plus a key, a weight and a standby
 * flag.
 */
using System;

namespace ValsaNia.Contracts.Features.AudioComponents.ControlCards;

public sealed class AudioComponentCardControlEntry<TControl>(
    IAudioComponent component,
    string controlKey,
    AudioComponentType componentType,
    Func<IControlCardControlViewModel> viewModelFactory,
    Func<TControl> controlFactory,
    int weight)
    where TControl : class
{
    public IAudioComponent Component { get; } = component;
    
    public string ControlKey { get; } = controlKey;

    public AudioComponentType ComponentType { get; } = componentType;

    public Func<IControlCardControlViewModel> ViewModelFactory { get; } = viewModelFactory;

    public Func<TControl> ControlFactory { get; } = controlFactory;

    public int Weight { get; } = weight;

    /// <summary>
    /// Init-only, so it stays false unless an object initializer sets it.
    /// </summary>
    public bool AvailableInStandby { get; init; }
}
