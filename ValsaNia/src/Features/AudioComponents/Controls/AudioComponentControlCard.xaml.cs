/*
 * Lets the user reorder a card's dynamic controls by dragging a section header. When a drag
 * starts, the control is snapshotted into a semi-transparent image on an overlay canvas, and in
 * the view model's collection it is replaced by a placeholder of the same height. Mouse moves and
 * wheel scrolls then move the image vertically and shift the placeholder to an index computed from
 * the pointer's position. Losing mouse capture ends the drag: the real control goes back into the
 * placeholder's slot and the view model gets the start and end indices. The drag fields are shared
 * by these handlers and only matter while _isDragging is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNia.Controls.AudioComponents.ControlCard;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// Control card for an audio component, displaying player selection and dynamic controls that can be reordered by dragging.
/// </summary>
public partial class AudioComponentControlCard : UserControl
{
    private UserControl? _draggedControl;
    private CardDropPlaceholder? _placeholder;
    private Image? _dragGhost;
    private double _grabOffsetY;
    private double _ghostLeft;
    private bool _isDragging;
    private int _dragStartIndex = -1;

    public AudioComponentControlCard()
    {
        InitializeComponent();
        // Catches the drag-start routed event raised by any SectionHeader inside the card; the
        // header is matched to its control in OnCardDragStarted.
        AddHandler(SectionHeader.CardDragStartedEvent, new RoutedEventHandler(OnCardDragStarted));
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        LostMouseCapture += OnLostMouseCapture;
        MouseWheel += OnMouseWheel;
    }

    private void OnCardDragStarted(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioComponentControlCardViewModel vm || e is not CardDragEventArgs args)
            return;

        var sectionHeader = args.Header;
        // Finds the dynamic control that contains the header; a header outside every dynamic
        // control starts no drag.
        var control = vm.DynamicControls.FirstOrDefault(c => c.IsAncestorOf(sectionHeader));
        var index = control != null ? vm.DynamicControls.IndexOf(control) : -1;
        if (control == null || index < 0)
            return;

        var w = control.ActualWidth;
        var h = control.ActualHeight;
        // A control that has not been laid out has no size to snapshot, so no drag starts.
        if (w <= 0 || h <= 0)
            return;

        // The control is painted through a VisualBrush into a DrawingVisual, and that is rendered
        // at 96 DPI, so the image matches how the control looks right now.
        var bitmap = new RenderTargetBitmap((int)Math.Max(1, w), (int)Math.Max(1, h), 96, 96, PixelFormats.Pbgra32);
        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen())
        {
            var brush = new VisualBrush(control) { Stretch = Stretch.None };
            dc.DrawRectangle(brush, null, new Rect(0, 0, w, h));
        }
        bitmap.Render(drawingVisual);

        // Keeping the grab point inside the control lets the image stay at the same offset under
        // the pointer while it moves.
        _grabOffsetY = Mouse.GetPosition(control).Y;
        var pos = control.TranslatePoint(new Point(0, 0), DragGhostLayer);
        _ghostLeft = pos.X;

        _draggedControl = control;
        _dragStartIndex = index;

        _placeholder = new CardDropPlaceholder(h);
        // The placeholder has the dragged control's height, so the list keeps its layout while the
        // control is out of the collection.
        vm.DynamicControls[index] = _placeholder;

        var ghost = new Image
        {
            Source = bitmap,
            Width = w,
            Height = h,
            Opacity = 0.85,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(ghost, _ghostLeft);
        Canvas.SetTop(ghost, pos.Y);
        DragGhostLayer.Children.Add(ghost);
        _dragGhost = ghost;

        _isDragging = true;
        Cursor = Cursors.SizeAll;
        // Capture keeps move and button events coming to the card even when the pointer leaves it.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || _placeholder == null || _dragGhost == null)
            return;
        if (DataContext is not AudioComponentControlCardViewModel vm)
            return;

        var mousePos = Mouse.GetPosition(DynamicControlsPanel);
        var panelPos = Mouse.GetPosition(DragGhostLayer);

        Canvas.SetLeft(_dragGhost, _ghostLeft);
        // Only Y follows the pointer: grabbed 20 px below the control's top with the pointer at
        // Y=150 on the overlay, the image's top goes to 130.
        Canvas.SetTop(_dragGhost, panelPos.Y - _grabOffsetY);

        var currentIndex = vm.DynamicControls.IndexOf(_placeholder);
        var targetIndex = ComputeDropIndex(mousePos.Y);
        if (currentIndex >= 0 && targetIndex != currentIndex)
            vm.DynamicControls.Move(currentIndex, targetIndex);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;

        // Releasing capture raises LostMouseCapture, which completes the drop; any other loss of
        // capture ends the drag the same way.
        ReleaseMouseCapture();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_isDragging)
            return;

        // Scrolling changes which items lie under the pointer, so the drop index is recomputed
        // below, just as in OnMouseMove.
        DynamicControlsScrollViewer.ScrollToVerticalOffset(DynamicControlsScrollViewer.VerticalOffset - e.Delta / 3.0);
        e.Handled = true;

        if (_placeholder != null && DataContext is AudioComponentControlCardViewModel vm)
        {
            var mousePos = Mouse.GetPosition(DynamicControlsPanel);
            var currentIndex = vm.DynamicControls.IndexOf(_placeholder);
            var targetIndex = ComputeDropIndex(mousePos.Y);
            if (currentIndex >= 0 && targetIndex != currentIndex)
                vm.DynamicControls.Move(currentIndex, targetIndex);
        }
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
            return;

        _isDragging = false;
        Cursor = Cursors.Arrow;

        if (_draggedControl != null && _placeholder != null && DataContext is AudioComponentControlCardViewModel vm)
        {
            var index = vm.DynamicControls.IndexOf(_placeholder);
            if (index >= 0)
            {
                // With a drag from index 0 dropped at index 2, the control goes back into slot 2
                // and MoveControl(0, 2) is called.
                vm.DynamicControls[index] = _draggedControl;
                vm.MoveControl(_dragStartIndex, index);
            }
        }

        if (_dragGhost != null)
        {
            DragGhostLayer.Children.Remove(_dragGhost);
            _dragGhost = null;
        }

        _draggedControl = null;
        _placeholder = null;
        _dragStartIndex = -1;
    }

    /// <summary>
    /// Counts the items other than the placeholder whose vertical center lies above the pointer;
    /// that count is the placeholder's target index. Centers at 50 and 150 with the pointer at 100
    /// give 1.
    /// </summary>
    private int ComputeDropIndex(double mouseYInPanel)
    {
        var items = DynamicControlsPanel.Items;
        var index = 0;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is not FrameworkElement fe || fe == _placeholder)
                continue;

            var feTop = fe.TranslatePoint(new Point(0, 0), DynamicControlsPanel).Y;
            var feCenter = feTop + fe.ActualHeight / 2.0;
            if (mouseYInPanel < feCenter)
                return index;
            index++;
        }
        return index;
    }
}
