/*
 * A modal picker for a scene action. Clicking an item whose data context is an available action
 * stores it in SelectedAction and closes with DialogResult true. An action that is already added
 * instead shows a notice and keeps the dialog open. Cancel closes with DialogResult false and
 * leaves SelectedAction null. When an owner is set, the window is centred over it.
 */
using ValsaNia.Utilities;
using System.Windows;
using System.Windows.Input;

namespace ValsaNia.Features.Scenes.Controls.Settings;

public partial class AddSceneActionDialog : Window
{
    internal AvailableSceneAction? SelectedAction { get; private set; }

    public AddSceneActionDialog()
    {
        InitializeComponent();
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

    private void ActionItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
            return;

        var action = element.DataContext as AvailableSceneAction;
        if (action == null)
            return;

        if (action.IsAlreadyAdded)
        {
            MessageBox.Show($"The action \"{action.DisplayName}\" has already been added to this scene.",
                            "Action Already Added",
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedAction = action;
        // Setting DialogResult on a window opened with ShowDialog ends the modal loop, and
        // ShowDialog returns this value.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
