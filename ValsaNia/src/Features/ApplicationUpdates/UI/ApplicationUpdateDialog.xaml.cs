/*
 * Code-behind for the update dialog. Once loaded, it sets a dark or light title bar from the
 * UseDarkTitleBar resource and closes the window when the view model raises CloseRequested. Escape
 * and any other close attempt are ignored while the view model reports a download in progress.
 */
using System.Windows;
using System.Windows.Input;
using ValsaNia.Utilities;

namespace ValsaNia.Features.ApplicationUpdates.UI
{
    /// <summary>
    /// Interaction logic for ApplicationUpdateDialog.xaml
    /// </summary>
    public partial class ApplicationUpdateDialog : Window
    {
        public ApplicationUpdateDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            PreviewKeyDown += OnPreviewKeyDown;
            Closing += OnClosing;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A missing resource, or one that is not a bool, gives false, which means a light
            // title bar.
            bool useDarkTitleBar = TryFindResource("UseDarkTitleBar") is bool b && b;
            this.SetTitleBarDarkMode(useDarkTitleBar);

            // The view model is looked up on Loaded, so DataContext must be set before then, or
            // CloseRequested is never wired.
            if (DataContext is ApplicationUpdateDialogViewModel viewModel)
            {
                viewModel.CloseRequested += Close;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is ApplicationUpdateDialogViewModel viewModel && !viewModel.IsDownloading)
                {
                    Close();
                }
            }
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DataContext is ApplicationUpdateDialogViewModel viewModel && viewModel.IsDownloading)
            {
                e.Cancel = true;
            }
        }
    }
}
