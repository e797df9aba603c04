/*
 * Shows a modal list of a preset run's failed actions, centred over the window that was active.
 * ShowIfErrors is the entry point and does nothing when the result has no errors.
 */
using System.Windows;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Presets.Controls;

/// <summary>
/// Lists the actions of a preset run that failed (ActivatePresetCommandHandler, the preset settings' test run), as
/// SceneExecutionErrorDialog does for scenes.
/// </summary>
public partial class PresetExecutionErrorDialog : Window
{
    public PresetExecutionErrorDialog(string presetName, PresetExecutionResult result)
    {
        InitializeComponent();

        var count = result.Errors.Count;
        // One error reads "1 action in ..."; any other count uses the plural, so 3 errors give "3
        // actions in ...".
        SubtitleText.Text = count == 1
            ? "1 action in \"" + presetName + "\" failed to execute."
            : $"{count} actions in \"{presetName}\" failed to execute.";
        ErrorsList.ItemsSource = result.Errors;
        // Manual start-up lets the Left and Top set in OnSourceInitialized decide the position.
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        this.EnableDarkTitleBar();

        if (Owner is null) return;
        Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
        Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public static void ShowIfErrors(PresetExecutionResult result, string presetName)
    {
        if (!result.HasErrors) return;

        // The active window is preferred as owner so the dialog sits over a settings window;
        // otherwise it falls back to the main window.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        new PresetExecutionErrorDialog(presetName, result) { Owner = owner }.ShowDialog();
    }
}
