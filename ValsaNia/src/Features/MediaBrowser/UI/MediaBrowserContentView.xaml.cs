/*
 * Wires mouse and context-menu events for the content list. Double-clicking runs the window view
 * model's activate command, and right-clicking selects the row under the pointer. The context
 * menu's Opened handler reads ListView.SelectedItem to choose which per-item utility entries to
 * add. Those entries are built fresh on each opening, tracked in a list, and stripped again when
 * the menu closes or reopens, so the items declared in markup stay untouched.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
///     Column layout for a MediaBrowser content viewer pane.
///     This control owns the ListView, the right-click context menu, and the Stream action.
/// </summary>
public partial class MediaBrowserContentView : UserControl
{
    /// <summary>
    /// Holds only the menu items this class inserted, so removal never touches the items declared
    /// in markup.
    /// </summary>
    private readonly List<MenuItem> _utilityContextMenuItems = new();

    public MediaBrowserContentView()
    {
        InitializeComponent();
    }

    private void ContentViewerList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Any failed check leaves the event unhandled, so other handlers still see the
        // double-click.
        if (DataContext is not MediaBrowserWindowViewModel viewModel
            || ContentViewerList.SelectedItem is not MediaBrowserContentItemViewModel selectedItem
            || !viewModel.ActivateContentItemCommand.CanExecute(selectedItem))
        {
            return;
        }

        viewModel.ActivateContentItemCommand.Execute(selectedItem);
        // Marking the event handled stops the double-click from routing further once the item was
        // activated.
        e.Handled = true;
    }

    private void ContentViewerList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Match Explorer behavior: right-clicking empty space clears the
        // selection instead of leaving the previous item selected.
        ListViewItem? item = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
        // A click that hits no row, or that lands in another control's tree, finds no ListViewItem
        // ancestor.
        if (item is null)
        {
            ContentViewerList.SelectedItem = null;
            return;
        }

        item.IsSelected = true;
        // Focusing the row as well keeps keyboard focus on the item whose menu is about to show.
        item.Focus();
    }

    private void ContentContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Clearing first means a reopening never duplicates entries, even if Closed did not run in
        // between.
        RemoveUtilityContextMenuItems();

        if (sender is not ContextMenu contextMenu
            || contextMenu.PlacementTarget is not ListView listView
            || listView.SelectedItem is not MediaBrowserContentItemViewModel item
            || item.Utilities.Count == 0)
        {
            return;
        }

        // Utilities go just before the separator; if it is absent, they are appended at the end.
        int insertIndex = contextMenu.Items.IndexOf(ContextActionsSeparator);
        if (insertIndex < 0)
        {
            insertIndex = contextMenu.Items.Count;
        }

        foreach (MediaBrowserUtilityViewModel utility in item.Utilities)
        {
            System.Windows.Controls.Image icon = new()
            {
                Source = utility.Icon
            };
            icon.SetResourceReference(StyleProperty, "MenuItemImageIconStyle");

            System.Windows.Controls.MenuItem menuItem = new()
            {
                Header = utility.Title,
                Command = utility.InvokeCommand,
                Icon = icon
            };

            // Incrementing keeps the utilities in list order. With the separator at index 3, two
            // utilities land at 3 and 4, and the separator moves to 5.
            contextMenu.Items.Insert(insertIndex++, menuItem);
            _utilityContextMenuItems.Add(menuItem);
        }
    }

    private void ContentContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        RemoveUtilityContextMenuItems();
    }

    private void RemoveUtilityContextMenuItems()
    {
        foreach (System.Windows.Controls.MenuItem menuItem in _utilityContextMenuItems)
        {
            ContentContextMenu.Items.Remove(menuItem);
        }

        _utilityContextMenuItems.Clear();
    }

    /// <summary>
    /// The starting element is checked first, so a hit directly on a ListViewItem returns that
    /// item.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T match)
            {
                return match;
            }

            // Visual and 3D elements step up the visual tree. A FrameworkContentElement, such as a
            // Run inside text, has no visual parent, so its logical Parent is used instead.
            // Anything else ends the walk with null.
            element = element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : element is FrameworkContentElement contentElement
                    ? contentElement.Parent
                    : null;
        }

        return null;
    }
}
