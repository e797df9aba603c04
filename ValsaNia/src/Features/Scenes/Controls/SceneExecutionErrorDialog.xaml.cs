/*
 * Shows a modal window that lists the actions of a scene run that failed. ShowIfErrors returns
 * early when the result has no errors. Otherwise it uses the active window as owner, falling back
 * to the main window, and opens the dialog modally. The view models copy each error's display name
 * and message, and build a subtitle from the failure count. Once the window's handle exists, the
 * window centres itself over its owner.
 */
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Utilities;
using System.Windows;

namespace ValsaNia.Features.Scenes.Controls;

public class SceneActionErrorViewModel
{
    public SceneActionErrorViewModel(SceneActionError error)
    {
        ActionDisplayName = error.ActionDisplayName;
        Message = error.Message;
    }

    public string ActionDisplayName { get; }
    public string Message { get; }
}

public class SceneExecutionErrorDialogViewModel
{
    public SceneExecutionErrorDialogViewModel(string sceneName, IReadOnlyList<SceneActionError> errors)
    {
        var count = errors.Count;
        // Only a count of exactly one gets the singular wording; for example, 3 errors give "3
        // actions in ..." and 0 would give "0 actions in ...".
        Subtitle = count == 1
            ? "1 action in \"" + sceneName + "\" failed to execute."
            : $"{count} actions in \"{sceneName}\" failed to execute.";
        
        Errors = errors.Select(e => new SceneActionErrorViewModel(e)).ToList();
    }

    public string Subtitle { get; }
    public IReadOnlyList<SceneActionErrorViewModel> Errors { get; }
}

public partial class SceneExecutionErrorDialog : Window
{
    public SceneExecutionErrorDialog(string sceneName, SceneExecutionResult result)
    {
        InitializeComponent();

        DataContext = new SceneExecutionErrorDialogViewModel(sceneName, result.Errors);
        // Manual placement lets OnSourceInitialized centre the window over its owner itself.
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        this.EnableDarkTitleBar();

        if (Owner is null) return;
        // For example, an owner at Left 100 with width 800 and a dialog of width 400 gives Left
        // 100 + (800 - 400) / 2 = 300.
        Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
        Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public static void ShowIfErrors(SceneExecutionResult result, string sceneName)
    {
        if (!result.HasErrors) return;

        var owner = Application.Current.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;

        var dialog = new SceneExecutionErrorDialog(sceneName, result) { Owner = owner };
        dialog.ShowDialog();
    }
}
