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
        // Settings opened for the first time activated before this content existed: back then goes to the first mode.
        pane.BackRequested += (_, _) =>
        {
            if ((_previousMode ?? modeRegistry.Modes.FirstOrDefault(mode => mode.Id != "settings")) is { } previous)
                modeRegistry.Activate(previous);
        };
    }

    public void OnActivated(object? payload)
    {
        if (payload is SettingsActivationPayload request)
            _pane.OpenTab(request.OpenTab, request.ContextId);
    }
}
