/*
 * Entry for one control keyed by a string. It holds factories that build its view model and its
 * typed control when invoked, plus a weight, and it is not tied to any single component.
 */
using System;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;

namespace ValsaNia.Contracts.Features.AudioComponents.MultiComponent;

public sealed class MultiComponentPanelControlEntry<TControl>(
    string controlKey,
    Func<IMultiComponentPanelControlViewModel> viewModelFactory,
    Func<TControl> controlFactory,
    int weight)
    where TControl : class
{
    public string ControlKey { get; } = controlKey;

    public Func<IMultiComponentPanelControlViewModel> ViewModelFactory { get; } = viewModelFactory;

    public Func<TControl> ControlFactory { get; } = controlFactory;

    public int Weight { get; } = weight;
}
