/*
 * Exposes an audio-control screen as an application mode. ActivateAsync registers this same object
 * with the mode registry. CreateContent builds the screen by resolving AudioControlPaneViewModel
 * from the provider it is given and passing it to a new AudioControlPaneView. DeactivateAsync does
 * nothing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.AudioComponents.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace ValsaNia.Features.AudioComponents;

internal sealed class AudioComponentsModeFeature : IFeature, IApplicationMode
{
    private readonly IApplicationModeRegistry _modeRegistry;

    public AudioComponentsModeFeature(IApplicationModeRegistry modeRegistry)
    {
        _modeRegistry = modeRegistry;
    }

    public string DisplayName => "Audio Control";

    public Task ActivateAsync()
    {
        _modeRegistry.Register(this);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    string IApplicationMode.Id => "audio-control";

    string IApplicationMode.DisplayName => "Audio Control";

    int IApplicationMode.Order => 0;

    string IApplicationMode.IconPathData => "M2,6 L2,10 L5,10 L9,13 L9,3 L5,6 Z M11.5,5.5 C13,7 13,9 11.5,10.5 M13.5,3.5 C16,6 16,10 13.5,12.5";

    UIElement IApplicationMode.CreateContent(IServiceProvider services)
    {
        // GetRequiredService throws if the view model is not registered, so the mode cannot build
        // its content without it.
        var viewModel = services.GetRequiredService<AudioControlPaneViewModel>();
        return new AudioControlPaneView(viewModel);
    }
}
