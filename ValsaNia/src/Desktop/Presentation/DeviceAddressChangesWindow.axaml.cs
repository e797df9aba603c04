/*
 * Code-behind for a dialog that closes when Escape is pressed or when its CloseClicked handler
 * runs.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ValsaNia.Desktop.Presentation;

internal sealed partial class DeviceAddressChangesWindow : Window
{
    public DeviceAddressChangesWindow()
    {
        InitializeComponent();
        KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape) Close();
        };
    }

    private void CloseClicked(object sender, Avalonia.Interactivity.RoutedEventArgs args) => Close();
}
