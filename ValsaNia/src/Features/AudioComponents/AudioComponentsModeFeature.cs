/*
 * Registers an "Audio Control" application mode with the mode registry when the feature is
 * activated. When the mode is shown, its content is built on demand by resolving an
 * AudioControlPaneViewModel from the given service provider and wrapping it in a new
 * AudioControlPaneView.
 */
namespace ValsaNia.Features.AudioComponents;
using System;
using System.Threading.Tasks;
using System.Windows;

using ValsaNia.Contracts.Features;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.AudioComponents.Controls;

using Microsoft.Extensions.DependencyInjection;

internal sealed class AudioComponentsModeFeature(IApplicationModeRegistry modeRegistry) : IFeature, IApplicationMode
{
    public string DisplayName => "Audio Control";

    public Task ActivateAsync()
    {
        modeRegistry.Register(this);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync() => Task.CompletedTask;

    string IApplicationMode.Id => "audio-control";

    string IApplicationMode.DisplayName => "Audio Control";

    int IApplicationMode.Order => 0;

    string IApplicationMode.IconPathData => "M2,6 L2,10 L5,10 L9,13 L9,3 L5,6 Z M11.5,5.5 C13,7 13,9 11.5,10.5 M13.5,3.5 C16,6 16,10 13.5,12.5";

    /// <summary>
    /// Each call creates a new view, so nothing is cached here; the view model's lifetime is
    /// whatever the container gives it.
    /// </summary>
    UIElement IApplicationMode.CreateContent(IServiceProvider services)
    {
        var viewModel = services.GetRequiredService<AudioControlPaneViewModel>();
        return new AudioControlPaneView(viewModel);
    }
}
