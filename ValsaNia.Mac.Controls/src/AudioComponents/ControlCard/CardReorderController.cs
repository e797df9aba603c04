/*
 * Lets the user drag a card to a new place within its group. A drag-start event from a section
 * header picks the card that contains the header, swaps it in its collection for a dashed
 * placeholder, and floats a snapshot image of it on the overlay canvas. Pointer moves, wheel input
 * and a 16 ms edge-scroll timer reposition the ghost and move the placeholder to the pointer's
 * slot. Releasing puts the card where the placeholder sits and calls the save callback if the
 * index changed. Escape, capture loss, detaching or any outside change to the collection restore
 * the starting order instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public sealed class CardReorderController : IDisposable
{
    private readonly Control _owner;
    private readonly Canvas _overlay;
    private readonly ScrollViewer _defaultScrollViewer;
    /// <summary>
    /// Queried on each drag start; the first group holding an ancestor of the header owns the drag.
    /// </summary>
    private readonly Func<IEnumerable<ObservableCollection<Control>>> _getGroups;
    private readonly Action<ObservableCollection<Control>> _saveOrder;
    private readonly DispatcherTimer _scrollTimer;

    /// <summary>
    /// The nearest ScrollViewer above the dragged card, or the constructor's one when none exists;
    /// wheel and edge scrolling act on it.
    /// </summary>
    private ScrollViewer _scrollViewer;
    private ObservableCollection<Control>? _views;
    private Control? _draggedControl;
    private Control? _placeholder;
    private Image? _ghost;
    private RenderTargetBitmap? _snapshot;
    private IPointer? _pointer;
    private Cursor? _previousCursor;
    private IInputElement? _previousFocus;
    private Point _pointerPosition;
    /// <summary>
    /// Distance from the card's top to the pointer at grab time, so the ghost keeps that offset:
    /// grabbed 20 px below the top, a pointer at Y 300 puts the ghost top at 280.
    /// </summary>
    private double _grabOffset;
    private double _ghostLeft;
    private int _startIndex;
    /// <summary>
    /// True only while this class edits the collection, so OnCollectionChanged can ignore its own
    /// edits.
    /// </summary>
    private bool _changingCollection;
    /// <summary>
    /// Once set, drop positions stop updating and releasing cancels instead of saving.
    /// </summary>
    private bool _collectionChangedExternally;

    public CardReorderController(
        Control owner,
        Canvas overlay,
        ScrollViewer scrollViewer,
        Func<IEnumerable<ObservableCollection<Control>>> getGroups,
        Action<ObservableCollection<Control>> saveOrder)
    {
        _owner = owner;
        _overlay = overlay;
        _defaultScrollViewer = _scrollViewer = scrollViewer;
        _getGroups = getGroups;
        _saveOrder = saveOrder;
        _scrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _scrollTimer.Tick += OnScrollTimer;

        // Direct and Bubble catch the event whether it is raised on the owner or on a descendant.
        _owner.AddHandler<CardDragEventArgs>(
            SectionHeader.CardDragStartedEvent,
            OnDragStarted,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing lets the controller see Escape and wheel input before descendants can
        // handle it.
        _owner.AddHandler<KeyEventArgs>(
            InputElement.KeyDownEvent,
            OnKeyDown,
            RoutingStrategies.Tunnel);
        _owner.AddHandler<PointerWheelEventArgs>(
            InputElement.PointerWheelChangedEvent,
            OnPointerWheelChanged,
            RoutingStrategies.Tunnel);
        _owner.PointerMoved += OnPointerMoved;
        _owner.PointerReleased += OnPointerReleased;
        _owner.PointerCaptureLost += OnPointerCaptureLost;
        _owner.DetachedFromVisualTree += OnDetached;
    }

    private void OnDragStarted(object? sender, CardDragEventArgs args)
    {
        // Ends any drag still in progress before a new one can start.
        Cancel();
        HashSet<Visual> headerAncestors = args.Header.GetVisualAncestors().ToHashSet();

        foreach (ObservableCollection<Control> views in _getGroups())
        {
            // The card is the collection item that is a visual ancestor of the header; a disabled
            // or zero-size match moves on to the next group.
            Control? card = views.FirstOrDefault(headerAncestors.Contains);
            if (card is not { IsEffectivelyEnabled: true } ||
                card.Bounds.Width <= 0 ||
                card.Bounds.Height <= 0)
            {
                continue;
            }

            BeginDrag(views, card, args.PointerEvent);
            args.Handled = true;
            return;
        }
    }

    private void BeginDrag(
        ObservableCollection<Control> views,
        Control control,
        PointerPressedEventArgs pointerEvent)
    {
        // A null result means the card and overlay share no visual root, so no drag starts.
        Point? origin = control.TranslatePoint(default, _overlay);
        if (origin is null)
            return;

        Size size = control.Bounds.Size;
        // The bitmap uses device pixels: a 300×80 card at scale 2 becomes 600×160 pixels at 192
        // DPI, keeping the ghost sharp.
        double renderScale = TopLevel.GetTopLevel(_owner)?.RenderScaling ?? 1;
        var snapshot = new RenderTargetBitmap(
            PixelSize.FromSize(size, renderScale), new Vector(96 * renderScale, 96 * renderScale));
        using (DrawingContext context = snapshot.CreateDrawingContext())
        {
            context.DrawRectangle(
                new VisualBrush(control) { Stretch = Stretch.None }, null, new Rect(size));
        }

        _scrollViewer = control.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault()
            ?? _defaultScrollViewer;

        _views = views;
        _collectionChangedExternally = false;
        _draggedControl = control;
        _startIndex = views.IndexOf(control);
        _snapshot = snapshot;
        _pointerPosition = pointerEvent.GetPosition(_overlay);
        _grabOffset = _pointerPosition.Y - origin.Value.Y;
        _ghostLeft = origin.Value.X;
        _placeholder = CreatePlaceholder(size.Height);
        _ghost = new Image
        {
            Source = snapshot,
            Width = size.Width,
            Height = size.Height,
            Opacity = 0.85,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(_ghost, _ghostLeft);
        Canvas.SetTop(_ghost, origin.Value.Y);
        _overlay.Children.Add(_ghost);

        // Swapping in the placeholder takes the card out of the list; the handler is attached only
        // after this edit.
        ChangeCollection(() => views[_startIndex] = _placeholder);
        views.CollectionChanged += OnCollectionChanged;
        _previousCursor = _owner.Cursor;
        _previousFocus = TopLevel.GetTopLevel(_owner)?.FocusManager?.GetFocusedElement();
        _owner.Cursor = new Cursor(StandardCursorType.SizeAll);
        // Focusing the owner sends key events through it so Escape can cancel; the earlier focus
        // is restored when the drag ends.
        _owner.Focus();
        _pointer = pointerEvent.Pointer;
        // Capture keeps move and release events arriving at the owner even when the pointer leaves
        // it.
        _pointer.Capture(_owner);
        _scrollTimer.Start();
    }

    private Control CreatePlaceholder(double height)
    {
        IBrush fill = FindBrush("CardSurfaceBrush", Brushes.Transparent);
        IBrush stroke = FindBrush("TextTertiaryBrush", Brushes.Gray);

        return new Grid
        {
            Height = height,
            IsHitTestVisible = false,
            Children =
            {
                new Rectangle
                {
                    Fill = fill,
                    Opacity = 0.4,
                    RadiusX = 6,
                    RadiusY = 6,
                },
                new Rectangle
                {
                    Stroke = stroke,
                    StrokeThickness = 1,
                    StrokeDashArray = [3, 2],
                    Opacity = 0.5,
                    RadiusX = 6,
                    RadiusY = 6,
                },
            },
        };
    }

    private IBrush FindBrush(string key, IBrush fallback) =>
        _owner.TryFindResource(key, out object? resource) && resource is IBrush brush
            ? brush
            : fallback;

    private void OnPointerMoved(object? sender, PointerEventArgs args)
    {
        // Input from any pointer other than the one that started the drag is ignored.
        if (_pointer != args.Pointer)
            return;

        _pointerPosition = args.GetPosition(_overlay);
        UpdateDropPosition();
        args.Handled = true;
    }

    private void UpdateDropPosition()
    {
        if (_views is null || _placeholder is null || _ghost is null || _collectionChangedExternally)
            return;

        Canvas.SetLeft(_ghost, _ghostLeft);
        Canvas.SetTop(_ghost, _pointerPosition.Y - _grabOffset);
        // Forces layout so the positions read in FindDropIndex reflect the latest placeholder move
        // or scroll.
        _owner.UpdateLayout();

        int currentIndex = _views.IndexOf(_placeholder);
        // The placeholder is gone from the collection, so the drag cannot continue.
        if (currentIndex < 0)
        {
            Cancel();
            return;
        }

        int targetIndex = FindDropIndex();
        if (targetIndex != currentIndex)
            ChangeCollection(() => _views.Move(currentIndex, targetIndex));
    }

    /// <summary>
    /// Counts items other than the placeholder and returns the count before the first visible item
    /// whose vertical midpoint is below the pointer. Items at tops 0, 100, 200 with height 80 and a
    /// pointer at 150 give 2, because 150 is past midpoints 40 and 140. Skipping the placeholder
    /// makes the result a valid Move target.
    /// </summary>
    private int FindDropIndex()
    {
        int index = 0;
        foreach (Control view in _views!)
        {
            if (view == _placeholder)
                continue;

            Point? top = view.TranslatePoint(default, _overlay);
            if (view.IsVisible && view.Bounds.Height > 0 && top is not null &&
                _pointerPosition.Y < top.Value.Y + view.Bounds.Height / 2)
                return index;

            index++;
        }

        return index;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (_pointer != args.Pointer)
            return;

        // A release after an outside collection change restores the order rather than saving it.
        CompleteDrag(!_collectionChangedExternally);
        args.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        if (_views is null || args.Key != Key.Escape)
            return;

        Cancel();
        args.Handled = true;
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs args)
    {
        if (_views is null)
            return;

        _pointerPosition = args.GetPosition(_overlay);
        // Each wheel unit scrolls 48 px; the sign is flipped so a positive delta scrolls toward
        // the top.
        ScrollBy(-args.Delta.Y * 48);
        args.Handled = true;
    }

    /// <summary>
    /// Within 36 px of the scroll viewer's top or bottom edge, each tick scrolls 10 px that way.
    /// </summary>
    private void OnScrollTimer(object? sender, EventArgs args)
    {
        Point? scrollTop = _scrollViewer.TranslatePoint(default, _overlay);
        if (_views is null || scrollTop is null)
        {
            return;
        }

        double top = scrollTop.Value.Y;
        double bottom = top + _scrollViewer.Bounds.Height;
        if (_pointerPosition.Y < top + 36)
            ScrollBy(-10);
        else if (_pointerPosition.Y > bottom - 36)
            ScrollBy(10);
    }

    private void ScrollBy(double delta)
    {
        // Extent 1000 and viewport 400 give a maximum offset of 600; a smaller extent gives 0.
        double maxOffset = Math.Max(
            0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
        double offset = Math.Clamp(_scrollViewer.Offset.Y + delta, 0, maxOffset);
        _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, offset);
        // The content moves under a still pointer, so the placeholder slot is recomputed.
        UpdateDropPosition();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (_changingCollection)
            return;

        // Further drop updates stop at once. The cancel is posted to run after the current change,
        // and only if the same drag is still active then.
        _collectionChangedExternally = true;
        ObservableCollection<Control> views = _views!;
        Control? placeholder = _placeholder;
        Dispatcher.UIThread.Post(() =>
        {
            if (_views == views && _placeholder == placeholder)
                Cancel();
        });
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs args) =>
        Cancel();

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args) => Cancel();

    public void Cancel() => CompleteDrag(saveOrder: false);

    /// <summary>
    /// Drag state is cleared first, so any re-entrant call during cleanup finds no drag and returns
    /// early.
    /// </summary>
    private void CompleteDrag(bool saveOrder)
    {
        ObservableCollection<Control>? views = _views;
        Control? placeholder = _placeholder;
        Control? draggedControl = _draggedControl;

        _views = null;
        _placeholder = null;
        _draggedControl = null;
        _scrollTimer.Stop();

        if (views is null || placeholder is null || draggedControl is null)
            return;

        views.CollectionChanged -= OnCollectionChanged;
        int finalIndex = views.IndexOf(placeholder);
        bool wasRendered = finalIndex >= 0;
        if (wasRendered)
        {
            // On cancel, the placeholder goes back to the start index, limited to the last valid
            // index if the collection shrank.
            if (!saveOrder && finalIndex != _startIndex)
            {
                views.Move(finalIndex, Math.Min(_startIndex, views.Count - 1));
                finalIndex = views.IndexOf(placeholder);
            }

            // The card replaces the placeholder in its current slot.
            views[finalIndex] = draggedControl;
        }

        if (_ghost is not null)
            _overlay.Children.Remove(_ghost);
        _ghost = null;
        _snapshot?.Dispose();
        _snapshot = null;

        IPointer? pointer = _pointer;
        _pointer = null;
        pointer?.Capture(null);
        _owner.Cursor = _previousCursor;
        _previousFocus?.Focus();
        _previousFocus = null;

        // Saves only on a normal finish where the placeholder was still present and ended at a
        // different index.
        if (saveOrder && wasRendered && finalIndex != _startIndex)
            _saveOrder(views);
    }

    /// <summary>
    /// The finally block resets the flag even if the change throws, so later outside changes are
    /// still detected.
    /// </summary>
    private void ChangeCollection(Action change)
    {
        _changingCollection = true;
        try
        {
            change();
        }
        finally
        {
            _changingCollection = false;
        }
    }

    /// <summary>
    /// Ends any drag, then detaches every handler the constructor attached.
    /// </summary>
    public void Dispose()
    {
        Cancel();
        _owner.RemoveHandler<CardDragEventArgs>(
            SectionHeader.CardDragStartedEvent,
            OnDragStarted);
        _owner.RemoveHandler<KeyEventArgs>(InputElement.KeyDownEvent, OnKeyDown);
        _owner.RemoveHandler<PointerWheelEventArgs>(
            InputElement.PointerWheelChangedEvent,
            OnPointerWheelChanged);
        _owner.PointerMoved -= OnPointerMoved;
        _owner.PointerReleased -= OnPointerReleased;
        _owner.PointerCaptureLost -= OnPointerCaptureLost;
        _owner.DetachedFromVisualTree -= OnDetached;
        _scrollTimer.Tick -= OnScrollTimer;
    }
}
