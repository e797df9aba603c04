/*
 * Hosts the media browser's navigation tree, search box and favorites button, and builds its own
 * view model from the service provider. When the view model asks for a nav node to be brought into
 * view, the control waits for layout and then walks item containers from the root down the node's
 * parent chain. It then smoothly scrolls the tree's inner ScrollViewer to show that item. Only one
 * scroll animation runs at a time: each request, unloading and Dispose cancel the previous one
 * through a shared token source.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ValsaNia.Features.MediaBrowser.UI;

public partial class MediaBrowserView : UserControl, IDisposable
{
    private static readonly TimeSpan TreeScrollDuration = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Token source of the running scroll animation, or null when none runs; each new request
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _treeScrollAnimationCts;

    public MediaBrowserView(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        var vm = new MediaBrowserWindowViewModel(serviceProvider);
        vm.NavNodeBringIntoViewRequested += OnNavNodeBringIntoViewRequested;
        DataContext = vm;
        Unloaded += OnUnloaded;

        // Focus is posted at Input priority so it runs after the visibility change has been
        // processed rather than inside it.
        SearchBox.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
                Dispatcher.BeginInvoke(() => SearchBox.Focus(), DispatcherPriority.Input);
        };
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CancelTreeScrollAnimation();
    }

    public void Dispose()
    {
        CancelTreeScrollAnimation();
        // Unsubscribing before disposing means the view model no longer holds a handler pointing
        // at this control.
        if (DataContext is MediaBrowserWindowViewModel vm)
        {
            vm.NavNodeBringIntoViewRequested -= OnNavNodeBringIntoViewRequested;
            vm.Dispose();
        }
    }

    async void OnNavNodeBringIntoViewRequested(MediaBrowserNavNodeViewModel node)
    {
        // Cancelling first lets a rapid second request take over. Layout is forced at Loaded
        // priority so containers for newly expanded nodes exist. If the item is still missing, one
        // more try waits for ContextIdle, after which the request is dropped silently.
        CancelTreeScrollAnimation();

        var cts = new CancellationTokenSource();
        _treeScrollAnimationCts = cts;

        try
        {
            await Dispatcher.InvokeAsync(BrowseNavTree.UpdateLayout, DispatcherPriority.Loaded);

            var item = FindTreeViewItem(node);
            if (item == null)
            {
                await Dispatcher.InvokeAsync(BrowseNavTree.UpdateLayout, DispatcherPriority.ContextIdle);
                item = FindTreeViewItem(node);
            }

            if (item == null) return;

            var scrollViewer = FindDescendant<ScrollViewer>(BrowseNavTree);
            if (scrollViewer == null) return;

            // Scrolling to the template's "Bd" part fits the node's own header rather than the
            // whole item with its expanded children; the item itself is used when the template has
            // no such part.
            var animatedElement = item.Template.FindName("Bd", item) as FrameworkElement ?? item;
            await AnimateIntoViewAsync(scrollViewer, animatedElement, cts.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cleared only if no newer request has already installed its own source, which must
            // not be lost.
            if (_treeScrollAnimationCts == cts)
                _treeScrollAnimationCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Pushing parents onto a stack yields the chain root-first, and each level's container comes
    /// from its parent's generator. Null is returned as soon as one level has no container.
    /// UpdateLayout on each found container gives the next level a chance to have its child
    /// containers generated.
    /// </summary>
    TreeViewItem? FindTreeViewItem(MediaBrowserNavNodeViewModel node)
    {
        var path = new System.Collections.Generic.Stack<MediaBrowserNavNodeViewModel>();
        for (var n = node; n != null; n = n.Parent)
            path.Push(n);

        ItemsControl parent = BrowseNavTree;
        TreeViewItem? found = null;
        while (path.Count > 0)
        {
            found = parent.ItemContainerGenerator.ContainerFromItem(path.Pop()) as TreeViewItem;
            if (found == null) return null;
            found.UpdateLayout();
            parent = found;
        }
        return found;
    }

    static async Task AnimateIntoViewAsync(ScrollViewer scrollViewer, FrameworkElement target, CancellationToken cancellationToken)
    {
        const double Margin = 8;

        var targetTop = target.TranslatePoint(new Point(0, 0), scrollViewer).Y;
        var targetBottom = targetTop + target.ActualHeight;

        var destination = scrollViewer.VerticalOffset;
        // Example: with viewport 400 and margin 8, a target spanning 390..410 has bottom 410 >
        // 392, so the offset grows by 410 - 400 + 8 = 18. A target with top 3 moves the offset up
        // by 5. A target fully inside leaves it unchanged.
        if (targetTop < Margin)
            destination += targetTop - Margin;
        else if (targetBottom > scrollViewer.ViewportHeight - Margin)
            destination += targetBottom - scrollViewer.ViewportHeight + Margin;

        // Max(0, ...) keeps the upper bound valid when content is shorter than the viewport.
        destination = Math.Clamp(destination, 0, Math.Max(0, scrollViewer.ExtentHeight - scrollViewer.ViewportHeight));

        var start = scrollViewer.VerticalOffset;
        var distance = destination - start;
        // Moves under half a pixel are skipped entirely.
        if (Math.Abs(distance) < 0.5) return;

        const int frameDelayMs = 16;
        var sw = Stopwatch.StartNew();

        while (sw.Elapsed < TreeScrollDuration)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var progress = sw.Elapsed.TotalMilliseconds / TreeScrollDuration.TotalMilliseconds;
            // Ease-out cubic: at progress 0.5 eased is 1 - 0.125 = 0.875, so most of the distance
            // is covered early.
            var eased = 1 - Math.Pow(1 - progress, 3);
            scrollViewer.ScrollToVerticalOffset(start + distance * eased);
            await Task.Delay(frameDelayMs, cancellationToken);
        }

        // The loop stops before progress reaches 1, so the final offset is set exactly here.
        scrollViewer.ScrollToVerticalOffset(destination);
    }

    void CancelTreeScrollAnimation()
    {
        // Only cancels; the handler that created the source disposes it in its finally.
        _treeScrollAnimationCts?.Cancel();
        _treeScrollAnimationCts = null;
    }

    void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Deselect any selected nav node.
        foreach (var item in BrowseNavTree.Items)
        {
            // Only realized top-level containers are visited; DeselectTreeItem recurses through
            // their realized children.
            var treeItem = BrowseNavTree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (treeItem != null) DeselectTreeItem(treeItem);
        }
    }

    static void DeselectTreeItem(TreeViewItem item)
    {
        item.IsSelected = false;
        foreach (var child in item.Items)
        {
            var childItem = item.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
            if (childItem != null) DeselectTreeItem(childItem);
        }
    }

    void BrowseNavTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The call's result is not awaited.
        if (DataContext is MediaBrowserWindowViewModel vm && e.NewValue is MediaBrowserNavNodeViewModel node)
            vm.OnNavNodeSelectedAsync(node);
    }

    void BrowseNavTree_OnItemExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up from nested items, so OriginalSource identifies which item actually
        // expanded.
        if (e.OriginalSource is TreeViewItem item && item.DataContext is MediaBrowserNavNodeViewModel node)
        {
            if (DataContext is MediaBrowserWindowViewModel vm)
                vm.ExpandNavNodeAsync(node);
        }
    }

    void BrowseNavTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (item == null) return;

        // Selecting the node under the cursor on right-button down means the node that was clicked
        // becomes the selected one.
        item.IsSelected = true;
        item.Focus();
    }

    static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null)
        {
            if (element is T match) return match;

            // Content elements such as Run are not visuals, so the walk climbs through their
            // logical parent instead.
            element = element switch
            {
                Visual or Visual3D => VisualTreeHelper.GetParent(element),
                FrameworkContentElement fce => fce.Parent,
                _ => null
            };
        }
        return null;
    }

    static T? FindDescendant<T>(DependencyObject element) where T : DependencyObject
    {
        // Depth-first pre-order search that returns the first match.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is T typed) return typed;
            var result = FindDescendant<T>(child);
            if (result != null) return result;
        }
        return null;
    }

    void FavoritesButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || FavoritesButton.ContextMenu is not { } menu)
            return;

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Custom;
        menu.CustomPopupPlacementCallback = PlaceFavoritesMenu;
        menu.IsOpen = true;
    }

    static CustomPopupPlacement[] PlaceFavoritesMenu(Size popupSize, Size targetSize, Point offset)
    {
        // Offsets are relative to the button's top-left; x = target width - popup width aligns
        // right edges, e.g. a 40-wide button and 200-wide menu give x = -160. WPF uses these
        // placements in order, taking the first that fits on screen.
        return
        [
            // Prefer: below the button, right edges aligned.
            new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, targetSize.Height + 4), PopupPrimaryAxis.Horizontal),
            // Fallback: above the button, right edges aligned.
            new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, -popupSize.Height - 4), PopupPrimaryAxis.Horizontal)
        ];
    }
}
