/*
 * Sets up the compare view's view model when the view is opened, either by refreshing the existing
 * one or by replacing it with a newly built one.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.DiracPlugin.Features.Dirac;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;

namespace ValsaNia.DiracPlugin.Avalonia;

public partial class DiracCompareView : UserControl, ISecondaryModeContentInitializer, IDisposable
{
    public async void InitializeAsync(object? payload = default)
    {
        // Does nothing after disposal or when no factory exists.
        if (_disposed || _factory is null)
        {
            return;
        }

        // A null payload with an existing view model only refreshes device context and keeps its
        // state.
        if (payload is null && DataContext is DiracPresetCompareDialogViewModel toolbarViewModel)
        {
            await toolbarViewModel.RefreshDeviceContextAsync();
            return;
        }

        (DataContext as DiracPresetCompareDialogViewModel)?.Cleanup();
        var viewModel = _factory.Create(payload as DiracCompareActivationPayload);
        DataContext = viewModel;
        await viewModel.InitializeAsync();
        // Disposal can happen during the awaited initialization, so focus is skipped then.
        if (!_disposed)
        {
            Focus(NavigationMethod.Unspecified);
        }
    }
}
