/*
 * Shows a dialog where the user reorders a list of ListCustomizationItem entries, then saves or
 * cancels. Items can be moved one step with up and down buttons, or dragged by a handle. Pressing
 * a handle records the item and captures the pointer. Moving more than 4 pixels starts the drag,
 * which shows a drop marker and runs a timer that scrolls near the viewport edges. Releasing
 * inside the scroll viewer moves the item to the computed slot. EndDrag resets all drag state on
 * release, capture loss, Escape and close.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public partial class ListCustomizationDialog : Window
{
    /// <summary>
    /// Ticks every 75 ms once a drag starts; ScrollDuringDrag ignores ticks when no drag is active.
    /// </summary>
    private readonly DispatcherTimer _scrollTimer;
    private IPointer? _dragPointer;
    private Control? _dragHandle;
    private ListCustomizationItem? _dragItem;
    /// <summary>
    /// The press position is in window coordinates and is only used for the drag threshold; the
    /// drag position is relative to ItemsScrollViewer and feeds the scroll timer.
    /// </summary>
    private Avalonia.Point _pressPosition;
    private Avalonia.Point _dragPosition;
    private bool _isDragging;
    /// <summary>
    /// Stays null unless Save or Cancel sets it, so closing by Escape or the window frame hands
    /// null to the completion source.
    /// </summary>
    private bool? _result;

    public ObservableCollection<ListCustomizationItem> Items { get; }

    public ListCustomizationDialog() : this("Configure", string.Empty, Array.Empty<ListCustomizationItem>())
    {
    }
    /// <summary>
    /// Completed in OnClosed; only the ownerless path of ShowDialogWithOwnerAsync awaits it.
    /// </summary>
    private TaskCompletionSource<bool?> _completion = new();

    public ListCustomizationDialog(
        string title,
        string description,
        System.Collections.Generic.IEnumerable<ListCustomizationItem> items)
    {
        InitializeComponent();
        Title = title;
        DescriptionText.Text = description;
        Items = new ObservableCollection<ListCustomizationItem>(items);
        Items.CollectionChanged += (_, _) => EmptyStateText.IsVisible = Items.Count == 0;
        ListItemsControl.ItemsSource = Items;
        EmptyStateText.IsVisible = Items.Count == 0;

        _scrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(75) };
        _scrollTimer.Tick += (_, _) => ScrollDuringDrag();
    }

    /// <summary>
    /// Shows the dialog modally over the active (or else the first visible) application
    /// window; when no such window exists, shows it on its own and completes on close.
    /// </summary>
    public async Task<bool?> ShowDialogWithOwnerAsync()
    {
        // Prefers an active window other than this dialog and falls back to any visible one, so
        // the dialog never becomes its own owner.
        var topLevelWindow = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
            .Windows.FirstOrDefault(window =>
                !ReferenceEquals(window, this) && window.IsActive);

        topLevelWindow ??= (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
            .Windows.FirstOrDefault(window =>
                !ReferenceEquals(window, this) && window.IsVisible);

        if (topLevelWindow is not null)
        {
            return await ShowDialog<bool?>(topLevelWindow);
        }

        // No owner window available; show non-modally, centered on screen,
        // and await completion when the dialog closes.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Show();
        return await _completion.Task;
    }

    private void MoveUp_Click(object? sender, RoutedEventArgs e)
        => MoveItem(sender, -1);

    private void MoveDown_Click(object? sender, RoutedEventArgs e)
        => MoveItem(sender, 1);

    private void MoveItem(object? sender, int offset)
    {
        // The clicked button's DataContext identifies the row; a move past either end is ignored,
        // so Up on the first item does nothing.
        if (sender is not Control { DataContext: ListCustomizationItem item }) return;
        var currentIndex = Items.IndexOf(item);
        var targetIndex = currentIndex + offset;
        if (currentIndex >= 0 && targetIndex >= 0 && targetIndex < Items.Count)
        {
            Items.Move(currentIndex, targetIndex);
        }
    }

    private void DragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses on a handle whose item is still in Items start tracking.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || sender is not Control { DataContext: ListCustomizationItem item } handle
            || !Items.Contains(item)) return;

        // Clears any leftover drag state before recording the new one.
        EndDrag();
        _dragItem = item;
        _dragHandle = handle;
        _dragPointer = e.Pointer;
        _pressPosition = e.GetPosition(this);
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void DragHandle_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragItem is null) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            EndDrag();
            return;
        }

        var offset = e.GetPosition(this) - _pressPosition;
        // Pointer moves below the threshold are ignored, so a 3-pixel jitter on each axis is not a
        // drag. Once dragging starts, this check is skipped.
        if (!_isDragging && Math.Abs(offset.X) < 4 && Math.Abs(offset.Y) < 4) return;

        _isDragging = true;
        _dragHandle!.Opacity = 0.5;
        _dragPosition = e.GetPosition(ItemsScrollViewer);
        _scrollTimer.Start();
        ShowDropPosition(GetInsertionIndex(e.GetPosition(ListItemsControl).Y));
        e.Handled = true;
    }

    private void DragHandle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDragging && _dragItem is not null)
        {
            // A Rect built from the size alone starts at the origin, matching scroll viewer
            // coordinates; releasing outside it keeps the order unchanged.
            var pointerInList = new Rect(ItemsScrollViewer.Bounds.Size)
                .Contains(e.GetPosition(ItemsScrollViewer));
            if (pointerInList)
            {
                MoveToInsertionSlot(_dragItem, GetInsertionIndex(e.GetPosition(ListItemsControl).Y));
            }
        }

        EndDrag();
    }

    private void DragHandle_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        => EndDrag();

    internal bool MoveToInsertionSlot(ListCustomizationItem item, int insertionIndex)
    {
        var currentIndex = Items.IndexOf(item);
        if (currentIndex < 0 || insertionIndex < 0 || insertionIndex > Items.Count)
        {
            return false;
        }

        // The insertion index counts gaps before the item is removed. In five items, moving index
        // 1 to slot 4 gives target 3, because later items shift up. Slots 1 and 2 both leave index
        // 1 in place. A valid call returns true even when nothing moved.
        var targetIndex = insertionIndex > currentIndex ? insertionIndex - 1 : insertionIndex;
        if (currentIndex != targetIndex)
        {
            Items.Move(currentIndex, targetIndex);
        }

        return true;
    }

    internal int GetInsertionIndex(double viewportY)
    {
        // Returns the first item whose vertical midpoint lies below the Y value; unrealized
        // containers are skipped. For 40-pixel rows at 0 and 40, a Y of 50 passes midpoint 20 and
        // stops at midpoint 60, giving 1. A Y past every midpoint gives Items.Count.
        for (var index = 0; index < Items.Count; index++)
        {
            var container = ListItemsControl.ContainerFromIndex(index);
            if (container?.TranslatePoint(default, ListItemsControl) is not { } position)
            {
                continue;
            }

            if (viewportY < position.Y + container.Bounds.Height / 2)
            {
                return index;
            }
        }

        return Items.Count;
    }

    private void ShowDropPosition(int insertionIndex)
    {
        if (Items.Count == 0) return;
        // For the end slot, the last container is used and the marker sits at its bottom edge.
        // Otherwise the marker sits at the top of the container at that index, one pixel higher
        // and clamped to 0.
        var boundaryIndex = Math.Min(insertionIndex, Items.Count - 1);
        if (!(ListItemsControl.ContainerFromIndex(boundaryIndex) is { } container
            && container.TranslatePoint(default, ListItemsControl) is { } position))
        {
            return;
        }

        var y = position.Y + (insertionIndex == Items.Count ? container.Bounds.Height : 0);
        Canvas.SetTop(DropMarker, Math.Max(0, y - 1));
        DropMarker.IsVisible = true;
    }

    private void ScrollDuringDrag()
    {
        if (!_isDragging) return;
        // A pointer within 24 pixels of the top or bottom scrolls 12 pixels per tick; between
        // those bands nothing scrolls.
        var direction = _dragPosition.Y < 24
            ? -1
            : _dragPosition.Y > ItemsScrollViewer.Bounds.Height - 24 ? 1 : 0;
        if (direction == 0) return;

        ItemsScrollViewer.Offset = ItemsScrollViewer.Offset.WithY(ItemsScrollViewer.Offset.Y + direction * 12);
        // The content has moved under the stored pointer, so the drop marker is recomputed.
        if (ItemsScrollViewer.TranslatePoint(_dragPosition, ListItemsControl) is { } position)
        {
            ShowDropPosition(GetInsertionIndex(position.Y));
        }
    }

    private void EndDrag()
    {
        _scrollTimer?.Stop();
        _isDragging = false;
        _dragItem = null;
        if (_dragHandle is not null) _dragHandle.Opacity = 1;
        _dragHandle = null;
        // The field is cleared before releasing capture, so the capture-lost handler calling
        // EndDrag again finds nothing left to release.
        var pointer = _dragPointer;
        _dragPointer = null;
        pointer?.Capture(null);
        DropMarker.IsVisible = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape first cancels a pressed or active drag without closing; only a second Escape
            // closes with false.
            if (_dragItem is not null)
                EndDrag();
            else
                Close(false);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        EndDrag();
        // TrySetResult avoids throwing if the source is already completed.
        _completion.TrySetResult(_result);
        base.OnClosed(e);
    }


    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Set before Close so OnClosed passes it to the completion source.
        _result = true;
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        _result = false;
        Close(false);
    }
}
