/*
 * Code-behind for the media browser view. It builds the window view model from the service
 * provider, sets it as DataContext, and forwards tree selection, node expansion, the Enter key and
 * context-menu requests to the model's commands and async methods. The model calls back through
 * NavNodeBringIntoViewRequested to select and scroll to a tree node. Dispose removes that handler
 * before disposing the model. Context menus are built fresh on each request and list only the
 * commands whose CanExecute passes for the target.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System;
using ValsaNia.Features.MediaBrowser.UI;
using Avalonia.Media;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

public partial class MediaBrowserView : UserControl, IDisposable
{
    private readonly MediaBrowserWindowViewModel<IImage, IBrush> _model;

    public MediaBrowserView(IServiceProvider services)
    {
        InitializeComponent();
        _model = new MediaBrowserWindowViewModel<IImage, IBrush>(services);
        DataContext = _model;
        // Expanded is a routed event raised by each TreeViewItem, so one handler on the tree
        // catches expansion of nodes at any depth.
        BrowseNavTree.AddHandler(TreeViewItem.ExpandedEvent, ExpandNode);
        _model.NavNodeBringIntoViewRequested += BringNodeIntoView;
    }

    private async void SelectNode(object? sender, SelectionChangedEventArgs e)
    {
        // Only nav-node view models trigger loading; any other selected value, including null, is
        // ignored.
        if (BrowseNavTree.SelectedItem is MediaBrowserNavNodeViewModel<IImage, IBrush> node)
        {
            await _model.OnNavNodeSelectedAsync(node);
        }
    }

    private async void ExpandNode(object? sender, RoutedEventArgs e)
    {
        if (e.Source is TreeViewItem { DataContext: MediaBrowserNavNodeViewModel<IImage, IBrush> node })
        {
            await _model.ExpandNavNodeAsync(node);
        }
    }

    private void BringNodeIntoView(MediaBrowserNavNodeViewModel<IImage, IBrush> node)
    {
        // Runs at Loaded priority, after layout, so the containers for the newly selected node
        // exist when the visual tree is searched. If no container is found, the node is still
        // selected but not scrolled to.
        Dispatcher.UIThread.Post(() =>
        {
            BrowseNavTree.SelectedItem = node;
            if (BrowseNavTree.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(item => item.DataContext == node) is { } nodeView)
            {
                nodeView.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }

    private void ShowSearch(object? sender, RoutedEventArgs e) =>
        Dispatcher.UIThread.Post(() => SearchBox.Focus());

    // Posted: a link's Click is raised before its Command runs, and hiding the flyout at once
    // would detach the link and clear its bound command.
    private void CloseFavorites(object? sender, RoutedEventArgs e) =>
        Dispatcher.UIThread.Post(() => FavoritesButton.Flyout?.Hide());

    private void ContentKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys are left unhandled, so the ListBox keeps its normal keyboard navigation.
        if (e.Key != Key.Enter) return;
        OpenSelectedContent(sender, e);
        e.Handled = true;
    }

    private void OpenSelectedContent(object? sender, RoutedEventArgs e)
    {
        // Uses the model's selected item when the sender is not a ListBox or has nothing selected.
        var item = (sender as ListBox)?.SelectedItem ?? _model.SelectedContentItem;
        if (_model.ActivateContentItemCommand.CanExecute(item))
            _model.ActivateContentItemCommand.Execute(item);
    }

    private void ContentContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not ListBox list) return;
        // A pointer request on an item selects that item first, so the menu acts on what was
        // clicked. A request with no item under it, such as one from the keyboard, uses the
        // current selection.
        if ((e.Source as Control)?.FindAncestorOfType<ListBoxItem>()?.DataContext is MediaBrowserContentItemViewModel<IImage, IBrush> right)
            list.SelectedItem = right;
        if (list.SelectedItem is not MediaBrowserContentItemViewModel<IImage, IBrush> item) return;

        var menu = new ContextMenu();
        Add(menu, "Open", _model.ActivateContentItemCommand, item);
        Add(menu, "Play", _model.PlayContentItemCommand, item);
        Add(menu, "Play next", _model.PlayNextContentItemCommand, item);
        Add(menu, "Add to queue", _model.AddContentItemToQueueCommand, item);
        Add(menu, item.FavoriteMenuText, _model.ToggleFavoriteCommand, item);
        Add(menu, FileBrowserLabel, _model.OpenInExplorerCommand, item);
        foreach (var utility in item.Utilities)
        {
            // Utility commands take a null parameter instead of the item.
            Add(menu, utility.Title, utility.InvokeCommand, null);
        }
        menu.Open(list);
        e.Handled = true;
    }

    private void TreeContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if ((e.Source as Control)?.FindAncestorOfType<TreeViewItem>()?.DataContext is MediaBrowserNavNodeViewModel<IImage, IBrush> right)
            BrowseNavTree.SelectedItem = right;
        if (BrowseNavTree.SelectedItem is not MediaBrowserNavNodeViewModel<IImage, IBrush> node) return;

        var menu = new ContextMenu();
        Add(menu, node.FavoriteMenuText, _model.ToggleFavoriteCommand, node);
        Add(menu, "Refresh", _model.RefreshNavigationNodeCommand, node);
        Add(menu, FileBrowserLabel, _model.OpenInExplorerCommand, node);
        foreach (var device in _model.LocalPlaybackDevices)
        {
            // These entries pass null and act on the tree selection set above.
            Add(menu, $"Play on {device.DisplayName}", device.StreamTreeSelectionCommand, null);
        }
        menu.Open(BrowseNavTree);
        e.Handled = true;
    }

    private void SearchContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control { DataContext: SearchResultItemViewModel item } control) return;
        var menu = new ContextMenu();
        Add(menu, "Play", _model.SearchPlayNowCommand, item);
        Add(menu, "Play next", _model.SearchPlayNextCommand, item);
        Add(menu, "Add to queue", _model.SearchAddToQueueCommand, item);
        menu.Open(control);
        e.Handled = true;
    }

    private static string FileBrowserLabel => OperatingSystem.IsMacOS() ? "Show in Finder" : "Show in file manager";

    /// <summary>
    /// Entries whose command cannot run are left out rather than shown disabled. The callers open
    /// the menu even if every entry was left out.
    /// </summary>
    private static void Add(ContextMenu menu, string label, ICommand command, object? parameter)
    {
        if (!command.CanExecute(parameter)) return;
        menu.Items.Add(new MenuItem { Header = label, Command = command, CommandParameter = parameter });
    }

    public void Dispose()
    {
        // The handler is removed first so the model's teardown cannot call back into this view.
        _model.NavNodeBringIntoViewRequested -= BringNodeIntoView;
        _model.Dispose();
    }
}
