/*
 * Loads the view's markup and, when the edit-shortcut handler fires, scrolls the ShortcutEditor
 * control into view.
 */
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace ValsaNia.Mac.Controls.Settings;

public partial class HotkeysSettingsView : UserControl
{
    public HotkeysSettingsView()
    {
        InitializeComponent();
    }

    private void OnEditShortcut(object? sender, RoutedEventArgs args)
    {
        // Posting at Loaded priority runs the scroll after pending layout work, so the editor is
        // measured before it is brought into view.
        Dispatcher.UIThread.Post(
            () => ShortcutEditor.BringIntoView(),
            DispatcherPriority.Loaded
        );
    }
}
