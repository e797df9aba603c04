/*
 * Lets the user reorder the selection pane's controls by dragging a card header. A drag starts
 * when a header's drag-started routed event reaches this view. The owning control is then
 * snapshotted into a semi-transparent image on the ghost layer, and its slot in the view model's
 * SelectionControls is replaced by a placeholder of the same height. While the mouse is captured,
 * mouse moves and wheel scrolls shift the ghost vertically and move the placeholder to the slot
 * under the cursor. Releasing the button ends capture, and the lost-capture handler puts the
 * control back in the placeholder's slot, reports the start and end indices to the view model and
 * clears the drag fields.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;
using ControlCard = ValsaNia.Controls.AudioComponents.ControlCard;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views;

public partial class SelectionPanelView : UserControl
{
    /// <summary>
    /// Empty placeholder UserControl inserted into the selection-pane controls list as the
    /// drag of a selection control progresses. Renders a muted ghost-slot outline via theme
    /// brush resources (CardSurfaceBrush and TextTertiaryBrush) so the placeholder reads
    /// against the pane surface without hardcoding light-only or dark-only colours.
    /// </summary>
    private sealed class SelectionControlDropPlaceholder : UserControl
    {
        /// <param name="height">Height to reserve for the placeholder, matching the dragged selection control's measured height so surrounding controls reflow smoothly.</param>
        public SelectionControlDropPlaceholder(double height)
        {
            Height = height;
            // The placeholder never takes mouse hits, so it cannot get in the way of hit testing
            // under the cursor during a drag.
            IsHitTestVisible = false;
            var border = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(0, 0, 0, 12),
            };
            var fillRect = new System.Windows.Shapes.Rectangle
            {
                RadiusX = 6,
                RadiusY = 6,
                Opacity = 0.4,
            };
            // A resource reference rather than a fixed brush, so the fill follows the resource if
            // it is replaced at run time.
            fillRect.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CardSurfaceBrush");
            var strokeRect = new System.Windows.Shapes.Rectangle
            {
                RadiusX = 6,
                RadiusY = 6,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Opacity = 0.5,
            };
            strokeRect.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextTertiaryBrush");
            border.Children.Add(fillRect);
            border.Children.Add(strokeRect);
            Content = border;
        }
    }

    public SelectionPanelView()
    {
        InitializeComponent();
        // Receives only card-drag events from headers inside this view that are not already marked
        // handled; the mouse handlers below do nothing unless a drag is active.
        AddHandler(ControlCard.SectionHeader.CardDragStartedEvent, new RoutedEventHandler(OnCardDragStarted));
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        LostMouseCapture += OnLostMouseCapture;
        MouseWheel += OnMouseWheel;
    }

    /// <summary>
    /// These drag fields are set in OnCardDragStarted and cleared in OnLostMouseCapture;
    /// _dragStartIndex is -1 when no drag is active.
    /// </summary>
    private UserControl? _draggedControl;
    private SelectionControlDropPlaceholder? _placeholder;
    private Image? _dragGhost;
    private double _grabOffsetY;
    /// <summary>
    /// The ghost's fixed X position in the ghost layer; the ghost only ever moves vertically.
    /// </summary>
    private double _ghostLeft;
    private int _dragStartIndex = -1;
    private bool _isDragging;

    /// <summary>
    /// Starts a drag only when all of these hold: a view model is present, the event carries a
    /// header, the header lies inside an item of SelectionControls, and that item has a laid-out
    /// size that is not zero. Otherwise it returns without marking the event handled, so the event
    /// keeps routing.
    /// </summary>
    private void OnCardDragStarted(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as SelectionPanelViewModel;
        if (viewModel is null || e is not ControlCard.CardDragEventArgs dragArgs)
        {
            return;
        }

        ControlCard.SectionHeader header = dragArgs.Header;
        // Finds the item whose visual tree contains the header; a header outside every item gives
        // null.
        var control = viewModel.SelectionControls.FirstOrDefault(c => c.IsAncestorOf(header));
        var index = control is null ? -1 : viewModel.SelectionControls.IndexOf(control);
        if (control is null || index < 0)
        {
            return;
        }

        var controlWidth = control.ActualWidth;
        var controlHeight = control.ActualHeight;
        if (controlWidth <= 0 || controlHeight <= 0)
        {
            return;
        }

        e.Handled = true;
        // Rounds the size up to whole pixels, at least 1 by 1; at 96 DPI one device-independent
        // unit is one pixel.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(controlWidth)), Math.Max(1, (int)Math.Ceiling(controlHeight)), 96, 96, PixelFormats.Pbgra32);
        // Painting the control through a VisualBrush at the origin puts its content at the
        // bitmap's top-left, wherever the control sits in its parent.
        var drawingVisual = new DrawingVisual();
        using (var drawingContext = drawingVisual.RenderOpen())
        {
            var brush = new VisualBrush(control) { Stretch = Stretch.None };
            drawingContext.DrawRectangle(brush, null, new System.Windows.Rect(0, 0, controlWidth, controlHeight));
        }

        bitmap.Render(drawingVisual);

        // The snapshot, grab offset and position are taken while the control is still in the
        // panel. After the swap below, it leaves the visual tree and can no longer be measured
        // against the ghost layer.
        _grabOffsetY = Mouse.GetPosition(control).Y;
        var controlTopLeftInLayer = control.TranslatePoint(new Point(0, 0), DragGhostLayer);
        _ghostLeft = controlTopLeftInLayer.X;
        _draggedControl = control;
        _dragStartIndex = index;
        _placeholder = new SelectionControlDropPlaceholder(controlHeight);
        // Swapping in the placeholder removes the control from the panel but keeps the height of
        // its slot, so the ghost image now stands in for it.
        viewModel.SelectionControls[index] = _placeholder;
        _dragGhost = new Image
        {
            Source = bitmap,
            Width = controlWidth,
            Height = controlHeight,
            Opacity = 0.85,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(_dragGhost, _ghostLeft);
        Canvas.SetTop(_dragGhost, controlTopLeftInLayer.Y);
        DragGhostLayer.Children.Add(_dragGhost);
        _isDragging = true;
        Cursor = Cursors.SizeAll;
        // Capturing the mouse routes moves and the button release to this view even when the
        // cursor leaves it.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || _placeholder is null || _dragGhost is null
            || DataContext is not SelectionPanelViewModel viewModel)
        {
            return;
        }

        // Two coordinate spaces are used: the panel's to choose the drop slot, and the ghost
        // layer's to place the image.
        Point containerPoint = Mouse.GetPosition(SelectionControlsPanel);
        Point ghostLayerPoint = Mouse.GetPosition(DragGhostLayer);
        Canvas.SetLeft(_dragGhost, _ghostLeft);
        // Subtracting the grab offset keeps the same point of the card under the cursor. For
        // example, if the card was grabbed 20 below its top and the cursor is at layer Y 300, the
        // ghost top goes to 280 before clamping.
        Canvas.SetTop(_dragGhost, ClampGhostTop(ghostLayerPoint.Y - _grabOffsetY, _dragGhost.Height));
        MovePlaceholder(viewModel, containerPoint.Y);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            // Releasing capture raises LostMouseCapture, which finishes the drop, so a button
            // release and any other loss of capture end the drag the same way.
            ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Scrolls the selection panel while a drag is in progress and moves the placeholder to
    /// follow the cursor's new position within the scrolled content.
    /// </summary>
    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        // While this view holds capture, the wheel event is raised on it rather than on the inner
        // ScrollViewer, so the scroll is applied here by hand. A positive delta lowers the offset,
        // and a 120-unit notch scrolls 40 units.
        SelectionPanelScrollViewer.ScrollToVerticalOffset(SelectionPanelScrollViewer.VerticalOffset - (e.Delta / 3.0));
        e.Handled = true;
        if (_placeholder is not null && DataContext is SelectionPanelViewModel viewModel)
        {
            // The content moved under a cursor that stayed still, so the drop slot is recomputed.
            Point containerPoint = Mouse.GetPosition(SelectionControlsPanel);
            MovePlaceholder(viewModel, containerPoint.Y);
        }
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        // Cleared first so any later capture change returns early.
        _isDragging = false;
        Cursor = Cursors.Arrow;
        if (_draggedControl is not null && _placeholder is not null && DataContext is SelectionPanelViewModel viewModel)
        {
            var placeholderIndex = viewModel.SelectionControls.IndexOf(_placeholder);
            if (placeholderIndex >= 0)
            {
                viewModel.SelectionControls[placeholderIndex] = _draggedControl;
                // At this point the collection already holds the control at its final slot; the
                // view model gets both the original and the final index.
                viewModel.CommitSelectionControlMove(_dragStartIndex, placeholderIndex);
            }
        }

        if (_dragGhost is not null)
        {
            DragGhostLayer.Children.Remove(_dragGhost);
        }

        _draggedControl = null;
        _placeholder = null;
        _dragGhost = null;
        _dragStartIndex = -1;
    }

    private void MovePlaceholder(SelectionPanelViewModel viewModel, double mouseYInPanel)
    {
        if (_placeholder is null)
        {
            return;
        }

        // A placeholder missing from the collection gives -1, and then nothing is moved.
        var currentIndex = viewModel.SelectionControls.IndexOf(_placeholder);
        var newIndex = ComputeDropIndex(mouseYInPanel);
        if (currentIndex >= 0 && newIndex != currentIndex)
        {
            viewModel.SelectionControls.Move(currentIndex, newIndex);
        }
    }

    /// <summary>
    /// Returns the index where the dragged selection control should be dropped by walking the panel's
    /// non-placeholder items in order and comparing the cursor against each item's vertical midpoint.
    /// </summary>
    private int ComputeDropIndex(double mouseYInPanel)
    {
        // Counts only items other than the placeholder, so the result is a slot among the other
        // controls, which is the target index that moving the placeholder needs.
        var index = 0;
        foreach (var child in SelectionControlsPanel.Items)
        {
            if (child is not FrameworkElement element || ReferenceEquals(element, _placeholder))
            {
                continue;
            }

            var childTop = element.TranslatePoint(new Point(0, 0), SelectionControlsPanel).Y;
            // Example: A has top 0 and height 100, B has top 100 and height 60, and the cursor is
            // at 120. A's midpoint is 50, so the index rises to 1. B's midpoint is 130, so the
            // method returns 1, which is between A and B.
            if (mouseYInPanel < childTop + (element.ActualHeight / 2))
            {
                return index;
            }

            index++;
        }

        return index;
    }

    /// <summary>
    /// Clamps the dragged ghost's top edge so it cannot be pulled above the selection controls panel's top edge or below the ghost layer's bottom.
    /// </summary>
    private double ClampGhostTop(double requestedTop, double ghostHeight)
    {
        // The panel's top in ghost-layer coordinates; it is negative when the panel starts above
        // the layer, hence the Math.Max with 0.
        var panelTop = SelectionControlsPanel.TranslatePoint(new Point(0, 0), DragGhostLayer).Y;
        var minTop = Math.Max(0, panelTop);
        // Example: with a layer height of 500, a ghost height of 80 and a panel top of 40, the top
        // is kept between 40 and 420. A ghost taller than the layer makes maxTop equal minTop,
        // which pins it to the panel's top.
        var maxTop = Math.Max(minTop, DragGhostLayer.ActualHeight - ghostHeight);
        return Math.Clamp(requestedTop, minTop, maxTop);
    }
}
