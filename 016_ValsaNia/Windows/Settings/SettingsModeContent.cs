using System.Windows.Controls;
using ValsaNia.Features.ApplicationFeatures.Modes;

namespace ValsaNia.Features.Settings.Controls;

/// <summary>
/// The settings mode's content: the settings pane, opened at the tab (and context) the activation asks for;
/// leaving the pane from its top level returns to the mode that was active before settings.
/// </summary>
internal sealed class SettingsModeContent : ContentControl, IModeContentInitializer
{
    private readonly SettingsPane _pane;
    private IApplicationMode? _previousMode;

    public SettingsModeContent(SettingsPane pane, IApplicationModeRegistry modeRegistry)
    {
        _pane = pane;
        Content = pane;
        modeRegistry.ActiveModeChanged += (_, e) =>
        {
            if (e.NewMode?.Id == "settings" && e.PreviousMode?.Id != "settings")
                _previousMode = e.PreviousMode;
        };
        pane.BackRequested += (_, _) =>
        {
            if (_previousMode is not null)
                modeRegistry.Activate(_previousMode);
        };
    }

    public void OnActivated(object? payload)
    {
        if (payload is SettingsActivationPayload request)
            _pane.OpenTab(request.OpenTab, request.ContextId);
    }
}
