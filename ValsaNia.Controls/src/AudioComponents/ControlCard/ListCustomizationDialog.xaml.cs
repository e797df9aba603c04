/*
 * Shows a modal dialog where the user reorders items, either with move-up and move-down buttons or
 * by dragging a handle; Items holds the final order and the dialog result reports Save or Cancel.
 * Pressing a handle captures the mouse, and once the pointer passes the system drag threshold,
 * DoDragDrop starts with a payload tagged with this dialog. Drag-over and drop map the pointer's Y
 * to a slot between item centres, draw a marker there and move the item. A background timer
 * scrolls the list near its edges during a drag, and ClearDropFeedback resets the timer, the
 * stored position and the marker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ValsaNia.Controls.AudioComponents.ControlCard;

public partial class ListCustomizationDialog : Window
{
    /// <summary>
    /// Desktop Window Manager attribute for the immersive dark title bar, set in
    /// OnSourceInitialized.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    /// <summary>
    /// Private data format; GetDraggedItem only accepts drag data stored under this name.
    /// </summary>
    private const string DragFormat = "ValsaNia.ListCustomizationItem";

    /// <summary>
    /// Pointer position in window coordinates at the handle press, used to measure the drag
    /// threshold.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Non-null only between a handle press and either the drag starting or the press ending.
    /// </summary>
    private FrameworkElement? _pendingHandle;
    /// <summary>
    /// Pointer position relative to the scroll viewer during a valid drag-over, read by the scroll
    /// timer; null otherwise.
    /// </summary>
    private Point? _dragPosition;
    private readonly DispatcherTimer _scrollTimer;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public ObservableCollection<ListCustomizationItem> Items { get; }

    public ListCustomizationDialog(string title, string description, IEnumerable<ListCustomizationItem> items)
    {
        InitializeComponent();
        Title = title;
        DescriptionText.Text = description;

        Items = new ObservableCollection<ListCustomizationItem>(items);
        ListItemsControl.ItemsSource = Items;
        EmptyStateText.Visibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // This constructor overload starts the timer, so it is stopped at once; drags start it and
        // ClearDropFeedback stops it.
        _scrollTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(75), DispatcherPriority.Background,
            (_, _) => ScrollDuringDrag(), Dispatcher);
        _scrollTimer.Stop();
    }

    public bool? ShowDialogWithOwner()
    {
        // Owner is the first visible application window other than this one; with none, the dialog
        // centres on screen.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w != this && w.IsVisible);
        if (owner != null) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        return ShowDialog();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Only a resource that is a boxed true gives a dark title bar; a missing resource gives a
        // light one.
        bool dark = TryFindResource("UseDarkTitleBar") is true;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        int useDarkMode = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int));
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ListCustomizationItem item) return;
        int index = Items.IndexOf(item);
        if (index > 0) Items.Move(index, index - 1);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ListCustomizationItem item) return;
        int index = Items.IndexOf(item);
        // The IndexOf check skips items that are no longer in the list; the last item cannot move
        // down.
        if (index >= 0 && index < Items.Count - 1) Items.Move(index, index + 1);
    }

    private void DragHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement handle ||
            handle.DataContext is not ListCustomizationItem item ||
            !Items.Contains(item))
        {
            return;
        }

        _dragStart = e.GetPosition(this);
        _pendingHandle = handle;

        // Capture gives consistent movement and release events while keeping the handle in the normal visual tree.
        if (!handle.CaptureMouse()) _pendingHandle = null;
        e.Handled = true;
    }

    private void DragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (_pendingHandle is not FrameworkElement handle ||
            handle.DataContext is not ListCustomizationItem item)
        {
            return;
        }

        // The button was released without MouseUp reaching the handle, so the pending press is
        // dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndPendingDrag();
            return;
        }

        var delta = e.GetPosition(this) - _dragStart;
        // A drag starts only once the movement passes the system threshold on either axis.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Capture is released before DoDragDrop, which blocks until the drop or cancel.
        EndPendingDrag();
        double originalOpacity = handle.Opacity;

        try
        {
            handle.Opacity = 0.5;
            _scrollTimer.Start();
            DragDrop.DoDragDrop(handle, CreateDragData(item), DragDropEffects.Move);
        }
        finally
        {
            // The finally block restores the handle's opacity and clears the marker and timer,
            // whether the drag drops, cancels or throws.
            handle.Opacity = originalOpacity;
            ClearDropFeedback();
        }

        e.Handled = true;
    }

    private void DragHandle_MouseUp(object sender, MouseButtonEventArgs e) => EndPendingDrag();

    /// <summary>
    /// Capture lost elsewhere ends the pending press without a release call.
    /// </summary>
    private void DragHandle_LostMouseCapture(object sender, MouseEventArgs e) => _pendingHandle = null;

    private void EndPendingDrag()
    {
        var handle = _pendingHandle;
        _pendingHandle = null;
        if (handle?.IsMouseCaptured == true) handle.ReleaseMouseCapture();
    }

    /// <summary>
    /// Tagging the item with this dialog makes GetDraggedItem reject drags from another dialog
    /// instance.
    /// </summary>
    internal IDataObject CreateDragData(ListCustomizationItem item) => new DataObject(DragFormat, new ItemDrag(this, item));

    private ListCustomizationItem? GetDraggedItem(IDataObject data)
    {
        if (!data.GetDataPresent(DragFormat, false)) return null;
        // The item must come from this dialog and still be in Items; otherwise null.
        return data.GetData(DragFormat, false) is ItemDrag { Owner: var owner, Item: var item } &&
               owner == this &&
               Items.Contains(item)
            ? item
            : null;
    }

    private void Items_DragOver(object sender, DragEventArgs e)
    {
        // The drop is valid only if Move is allowed and the payload is this dialog's item;
        // otherwise the effect is None and the feedback is cleared.
        bool valid = e.AllowedEffects.HasFlag(DragDropEffects.Move) && GetDraggedItem(e.Data) != null;
        e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;

        if (!valid)
        {
            ClearDropFeedback();
            return;
        }

        // The position is kept in scroll-viewer coordinates for edge scrolling, while the slot is
        // computed in items-control coordinates.
        _dragPosition = e.GetPosition(ItemsScrollViewer);
        _scrollTimer.Start();
        ShowDropPosition(GetInsertionIndex(e.GetPosition(ListItemsControl).Y));
    }

    private void Items_DragLeave(object sender, DragEventArgs e)
    {
        var position = e.GetPosition(ItemsScrollViewer);
        // DragLeave also fires when moving onto child elements, so feedback is cleared only when
        // the pointer is outside the scroll viewer.
        if (!new Rect(ItemsScrollViewer.RenderSize).Contains(position)) ClearDropFeedback();
    }

    private void Items_Drop(object sender, DragEventArgs e)
    {
        bool moved = e.AllowedEffects.HasFlag(DragDropEffects.Move) &&
                     TryDrop(e.Data, GetInsertionIndex(e.GetPosition(ListItemsControl).Y));
        e.Effects = moved ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        ClearDropFeedback();
    }

    internal bool TryDrop(IDataObject data, int insertionIndex)
    {
        var item = GetDraggedItem(data);
        if (item == null || insertionIndex < 0 || insertionIndex > Items.Count) return false;

        int oldIndex = Items.IndexOf(item);
        // The slot counts positions before the item is removed, so a downward move lands one
        // lower. For example, moving index 0 to slot 3 gives index 2, and moving index 1 to slot 2
        // gives 1, which is no move but still returns true.
        int newIndex = insertionIndex > oldIndex ? insertionIndex - 1 : insertionIndex;
        if (oldIndex != newIndex) Items.Move(oldIndex, newIndex);
        return true;
    }

    /// <summary>
    /// Returns the first item whose vertical centre is below y, or Count past all items. Items
    /// without a generated container are skipped. For three 30-pixel rows, the centres are 15, 45
    /// and 75, so y=50 gives 2.
    /// </summary>
    internal int GetInsertionIndex(double y)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (ListItemsControl.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container)
                continue;

            double center = container.TranslatePoint(new Point(), ListItemsControl).Y + container.ActualHeight / 2;
            if (y < center) return i;
        }

        return Items.Count;
    }

    private void ShowDropPosition(int insertionIndex)
    {
        if (Items.Count == 0) return;

        // The marker sits at the top of the item at the slot, or at the bottom of the last item
        // for the end slot; it is raised by one pixel and clamped at 0.
        int markerIndex = Math.Min(insertionIndex, Items.Count - 1);
        if (ListItemsControl.ItemContainerGenerator.ContainerFromIndex(markerIndex) is not FrameworkElement container)
            return;

        double y = container.TranslatePoint(new Point(), ListItemsControl).Y;
        if (insertionIndex == Items.Count) y += container.ActualHeight;

        Canvas.SetTop(DropMarker, Math.Max(0, y - 1));
        DropMarker.Visibility = Visibility.Visible;
    }

    private void ScrollDuringDrag()
    {
        if (_dragPosition is not { } position) return;
        const double EdgeSize = 24;
        // Within 24 pixels of the top it scrolls up, and within 24 of the bottom it scrolls down,
        // 12 pixels per tick; with a height of 300, y=290 scrolls down.
        double delta = position.Y < EdgeSize ? -1 : position.Y > ItemsScrollViewer.ActualHeight - EdgeSize ? 1 : 0;
        if (delta == 0) return;

        ItemsScrollViewer.ScrollToVerticalOffset(ItemsScrollViewer.VerticalOffset + delta * 12);
        // Layout is updated so container positions reflect the new offset before the stored
        // pointer is re-mapped to a slot.
        ItemsScrollViewer.UpdateLayout();
        ShowDropPosition(GetInsertionIndex(
            ItemsScrollViewer.TranslatePoint(position, ListItemsControl).Y));
    }

    /// <summary>
    /// Shared reset, used after an invalid drag-over, leaving the list, a drop, the end of a drag
    /// and closing.
    /// </summary>
    private void ClearDropFeedback()
    {
        _scrollTimer.Stop();
        _dragPosition = null;
        DropMarker.Visibility = Visibility.Collapsed;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing mid-press releases capture and stops the timer.
        EndPendingDrag();
        ClearDropFeedback();
        base.OnClosed(e);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // True tells the caller of ShowDialogWithOwner to take the order in Items.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private sealed record ItemDrag(ListCustomizationDialog Owner, ListCustomizationItem Item);
}
