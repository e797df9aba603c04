/*
 * Avalonia user control that loads its markup, then takes its view model from the service
 * provider, but only when given compare content.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ValsaNia.Mac.Controls.Avalonia;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin.Avalonia;

public partial class DiracCompareView : UserControl, ISecondaryModeContentInitializer
{
    public DiracCompareView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void Configure(IServiceProvider serviceProvider, ISecondaryModeContent? content)
    {
        // Any other content, null included, leaves DataContext unchanged.
        if (content is not SoundControlCompareContent)
        {
            return;
        }

        // ??= keeps an existing DataContext, so repeated calls resolve once; GetRequiredService
        // throws if the view model isn't registered.
        DataContext ??= serviceProvider.GetRequiredService<SoundControlCompareViewModel>();
    }
}
