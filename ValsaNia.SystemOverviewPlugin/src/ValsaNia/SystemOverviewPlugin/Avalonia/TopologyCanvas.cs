/*
 * Draws a zoomable, pannable diagram of the device nodes, rooms, connections and device links held
 * by a SystemOverviewViewModel, and turns pointer and keyboard input into edits on that model.
 * World coordinates map to screen pixels through the model's ZoomLevel and canvas offsets; Render
 * pushes the same mapping as a transform, so the drawing helpers work in world units. A pointer
 * press picks one gesture (pan, wire drag, rewire, node drag, room move or resize, or marquee) and
 * stores its start state in fields. Pointer moves update the model from that start state, and a
 * release or lost capture commits the movement and resets the gesture. Subscriptions to the
 * model's collections and to each item's PropertyChanged trigger repaints, a timer repaints while
 * anything animates, and Dispose removes those subscriptions and disposes cached bitmaps.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ValsaNia.Mac.Controls.General;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Avalonia;

internal sealed class TopologyCanvas : Control, IDisposable
{
    /// <summary>
    /// Fixed card width in world units, used by node bounds, port spacing, the room containment
    /// test and new-node placement; the literal 80 used for link points and fallback endpoints is
    /// half of it.
    /// </summary>
    internal const double NodeWidth = 160;
    private readonly SystemOverviewViewModel<Control> _model;
    /// <summary>
    /// Items whose PropertyChanged this canvas handles now; ObserveItems diffs the model against
    /// this set so each item is subscribed once and removed items are unsubscribed.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> _observed = [];
    /// <summary>
    /// Decoded bitmaps keyed by their base64 text, so each distinct image string is decoded once;
    /// Image prunes entries and Dispose releases them.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _images = [];
    /// <summary>
    /// About 30 ticks per second while the control is attached; Animate repaints on a tick only
    /// when a flowing wire or a link needs its dashes moved.
    /// </summary>
    private readonly DispatcherTimer _animation = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Elapsed seconds set the dash offsets, so the animation phase stays continuous from one
    /// repaint to the next.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Start positions of the nodes being dragged. Each move sets a node to its start plus the
    /// total pointer delta instead of adding per-event deltas, so the drag does not drift; a
    /// non-empty dictionary also marks a drag in progress.
    /// </summary>
    private readonly Dictionary<DeviceNodeViewModel, Point> _movingNodes = [];
    /// <summary>
    /// Press position in screen pixels; used for the pan delta and for the short right-click test
    /// on release.
    /// </summary>
    private Point _startScreen;
    private Point _startWorld;
    private Point _pointerWorld;
    private Vector _startOffset;
    /// <summary>
    /// _space stays set while the Space key is held and turns a left drag into a pan; _rightPan
    /// marks a pan started by the right button, so a short release can open the context menu.
    /// </summary>
    private bool _panning, _selecting, _space, _rightPan;
    private RoomViewModel? _movingRoom;
    /// <summary>
    /// Room bounds at press time; moves and resizes are computed from these, not from the room's
    /// current values.
    /// </summary>
    private Rect _roomStart;
    /// <summary>
    /// Edge or corner grabbed on the pressed room; None means the whole room moves.
    /// </summary>
    private ResizeEdge _resizeEdge;
    /// <summary>
    /// Port where a wire drag began, with its world position; while set, a live wire is drawn from
    /// it to the pointer.
    /// </summary>
    private PortHit? _wireStart;
    /// <summary>
    /// Connection being replaced by a rewire; it is removed only when the release lands on a valid
    /// port.
    /// </summary>
    private ConnectionViewModel? _rewiring;
    /// <summary>
    /// Wire and link selection is kept here, apart from the model's node and room selection;
    /// selecting sets the item's IsSelected flag so it draws highlighted.
    /// </summary>
    private ConnectionViewModel? _selectedWire;
    private DeviceLinkViewModel? _selectedLink;
    internal event Action<DeviceNodeViewModel>? EditRequested;
    internal event Action? SelectionChanged, ViewportChanged;
    /// <summary>
    /// Result of a port hit test: the owning node, the port, and the port's world position.
    /// </summary>
    private sealed record PortHit(DeviceNodeViewModel Node, PortDefinition Port, Point Position);

    internal TopologyCanvas(SystemOverviewViewModel<Control> model)
    {
        _model = model;
        Focusable = true;
        ClipToBounds = true;
        AutomationProperties.SetName(this, "System Overview canvas. F6 selects the next component; Shift F6 selects the previous component; arrow keys move the selection; plus and minus zoom.");
        model.Nodes.CollectionChanged += CollectionChanged;
        model.Rooms.CollectionChanged += CollectionChanged;
        model.Connections.CollectionChanged += CollectionChanged;
        model.Links.CollectionChanged += CollectionChanged;
        model.PropertyChanged += ModelChanged;
        _animation.Tick += Animate;
        // The timer runs only while the control is in the visual tree, so a detached canvas stops
        // repainting.
        AttachedToVisualTree += (_, _) => _animation.Start();
        DetachedFromVisualTree += (_, _) => _animation.Stop();
        // The Space key-up may go to another element, so losing focus also clears _space; without
        // this the canvas could stay in pan mode.
        LostFocus += (_, _) => _space = false;
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        // Subscribes to items that were already in the model before any collection change.
        ObserveItems();
    }

    /// <summary>
    /// ToWorld inverts ToScreen. Example: zoom 2 and offset (100, 50) map screen (300, 250) to
    /// world (100, 100), and ToScreen maps that back to (300, 250).
    /// </summary>
    internal Point ToWorld(Point screen) => new((screen.X - _model.CanvasOffsetX) / _model.ZoomLevel, (screen.Y - _model.CanvasOffsetY) / _model.ZoomLevel);
    internal Point ToScreen(Point world) => new(world.X * _model.ZoomLevel + _model.CanvasOffsetX, world.Y * _model.ZoomLevel + _model.CanvasOffsetY);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        DrawBackground(context);
        // The scale is applied before the translation, so a world point p lands at p·zoom +
        // offset, which matches ToScreen and lets hit tests and drawing share coordinates.
        using (context.PushClip(new Rect(Bounds.Size)))
        using (context.PushTransform(Matrix.CreateScale(_model.ZoomLevel, _model.ZoomLevel) * Matrix.CreateTranslation(_model.CanvasOffsetX, _model.CanvasOffsetY)))
        {
            DrawTopology(context);
            // The live wire follows the pointer and is drawn thick like a selected wire, without
            // flow animation.
            if (_wireStart is { } start)
                DrawWire(context, start.Position, _pointerWorld, start.Port.CompatibleConnectionType, true, false);
            // The marquee pen width is divided by zoom so its outline stays one screen pixel under
            // the scale transform.
            if (_selecting)
                context.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 90, 150, 220)), new Pen(Brush("AccentBrush"), 1 / _model.ZoomLevel), new Rect(_startWorld, _pointerWorld));
        }
        // The empty-state hint is drawn after the transform is popped, so it sits in screen space
        // and ignores zoom and pan.
        if (_model.Nodes.Count == 0 && _model.Rooms.Count == 0)
        {
            Text(context, "Build your system overview", new(32, 40), 20, Brush("TextPrimaryBrush"), Math.Max(100, Bounds.Width - 64));
            Text(context, "Add a component or use Auto-detect to get started.", new(32, 74), 13, Brush("TextSecondaryBrush"), Math.Max(100, Bounds.Width - 64));
        }
    }

    /// <summary>
    /// Paints in screen space before the world transform, so the 28-pixel dot grid keeps its
    /// spacing at every zoom level.
    /// </summary>
    private void DrawBackground(DrawingContext context)
    {
        var rect = new Rect(Bounds.Size);
        context.DrawRectangle(Brush("CanvasBackgroundBrush"), null, rect);
        var dots = Brush("CanvasGridDotBrush");
        for (double y = 0; y < rect.Height; y += 28)
            for (double x = 0; x < rect.Width; x += 28)
                context.DrawEllipse(dots, null, new(x, y), 1, 1);
        context.DrawRectangle(Brush("CanvasVignetteBrush"), null, rect);
    }
    /// <summary>
    /// Paints rooms, then connections, then links, then nodes, so later items cover earlier ones;
    /// the hit tests search in reverse order to find the topmost. With exporting true, selection
    /// highlights, the room resize grip and the flow animation are left out, and link dashes get a
    /// fixed offset of 0.
    /// </summary>
    internal void DrawTopology(DrawingContext context, bool exporting = false)
    {
        foreach (var room in _model.Rooms)
        {
            // Color.Parse throws on a string it cannot read, so a bad ColorHex stops the room pass
            // here.
            var color = Color.Parse(room.ColorHex);
            context.DrawRectangle(new SolidColorBrush(color, 0.1), new Pen(new SolidColorBrush(color, 0.65), exporting || !room.IsSelected ? 1 : 2), RoomBounds(room), 8, 8);
            Text(context, room.Name, new(room.X + 12, room.Y + 8), 12, new SolidColorBrush(color), Math.Max(30, room.Width - 24));
            // A 7×7 resize grip in the bottom-right corner, shown only on selected rooms outside
            // export.
            if (!exporting && room.IsSelected)
                context.DrawRectangle(new SolidColorBrush(color), null, new Rect(room.X + room.Width - 7, room.Y + room.Height - 7, 7, 7));
        }
        foreach (var connection in _model.Connections)
        {
            // A connection whose source or target node is not in the model has no endpoints and is
            // not drawn.
            if (Endpoints(connection) is var (start, end))
            {
                DrawWire(context, start, end, connection.Type, connection.IsSelected && !exporting, connection.IsAudioFlowing && !exporting);
                if (connection.IsSelected && !exporting)
                {
                    context.DrawEllipse(Brushes.White, new Pen(ConnectionBrush(connection.Type), 2), start, 6, 6);
                    context.DrawEllipse(Brushes.White, new Pen(ConnectionBrush(connection.Type), 2), end, 6, 6);
                }
            }
        }
        foreach (var link in _model.Links)
        {
            // While not exporting, the link dash offset moves by −8 units per second, so the
            // dashes march from leader to member.
            if (LinkPoints(link) is var (leader, member))
                context.DrawGeometry(null, new Pen(Brush("AccentBrush"), link.IsSelected && !exporting ? 3 : 2, new DashStyle([4, 3], exporting ? 0 : -_clock.Elapsed.TotalSeconds * 8)), Curve(leader, member, true));
        }
        // Nodes are drawn last so cards and their ports cover any wire running beneath them.
        foreach (var node in _model.Nodes)
            DrawNode(context, node, exporting);
    }

    /// <summary>
    /// The card layout uses fixed offsets from a 10-unit inset: name row, model row at +17, status
    /// or brand at +36, source at +55, volume at +73 with its bar at +90, now-playing from the card
    /// top +111, and services 24 above the bottom.
    /// </summary>
    private void DrawNode(DrawingContext context, DeviceNodeViewModel node, bool exporting)
    {
        var rect = NodeBounds(node);
        var selected = node.IsSelected && !exporting;
        context.DrawRectangle(Brush("CardSurfaceBrush"), new Pen(Brush(selected ? "AccentBrush" : "CardRaisedBorderBrush"), selected ? 2 : 1), rect, 8, 8);
        double x = rect.X + 10, y = rect.Y + 10;
        // A decodable thumbnail is drawn at 27×27; otherwise the node's icon path data is drawn as
        // an outline.
        var image = Image(node.Thumbnail?.Base64);
        if (image is not null)
            context.DrawImage(image, new(x, y, 27, 27));
        else
        {
            var geometry = Geometry.Parse(node.IconPathData);
            // Fits the icon into a 24×24 box without changing its aspect ratio; Math.Max(1, …)
            // avoids dividing by zero for empty geometry. Example: 48×12 bounds give min(0.5, 2) =
            // 0.5, so the icon is drawn 24×6.
            var scale = Math.Min(24 / Math.Max(1, geometry.Bounds.Width), 24 / Math.Max(1, geometry.Bounds.Height));
            // Moves the geometry's origin to zero, scales it, then places it at (x, y); the pen
            // width is divided by scale so the stroke comes out at 1.4 units.
            using (context.PushTransform(Matrix.CreateTranslation(-geometry.Bounds.X, -geometry.Bounds.Y) * Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(x, y)))
                context.DrawGeometry(null, new Pen(Brush("TextSecondaryBrush"), 1.4 / scale), geometry);
        }
        Text(context, node.DeviceName, new(x + 34, y), 11, Brush("TextPrimaryBrush"), 107, true);
        Text(context, node.ModelName, new(x + 34, y + 17), 9, Brush("TextSecondaryBrush"), 107);
        if (node.HasStatusIndicators)
        {
            // Status dot: success brush when connected, tertiary text brush otherwise.
            context.DrawEllipse(node.IsConnected ? Brush("SuccessBrush") : Brush("TextTertiaryBrush"), null, new(x + 3, y + 43), 3, 3);
            Text(context, node.IsViewOnly ? $"View only · {node.StatusText}" : node.StatusText, new(x + 12, y + 36), 9, Brush("TextSecondaryBrush"), 126);
        }
        else
        {
            Text(context, node.Brand, new(x, y + 36), 9, Brush("TextSecondaryBrush"), 140);
        }
        if (node.HasSourceDisplayName)
            Text(context, node.SourceDisplayName, new(x, y + 55), 10, Brush("TextPrimaryBrush"), 140);
        if (node.IsAmplifier && !node.IsManualNode)
        {
            Text(context, node.IsMuted ? "Muted" : node.VolumeDecibelText, new(x, y + 73), 10, Brush("TextSecondaryBrush"), 140);
            context.DrawRectangle(Brush("CardBorderBrush"), null, new(x, y + 90, 140, 3), 1.5, 1.5);
            // Fill bar width is 140 × VolumeNormalized; for example 0.25 gives 35 units over the
            // 140-unit track.
            context.DrawRectangle(Brush("AccentBrush"), null, new(x, y + 90, 140 * node.VolumeNormalized, 3), 1.5, 1.5);
        }
        if (node.HasNowPlayingInfo)
        {
            var yPos = rect.Y + 111;
            var art = Image(node.AlbumArtBitmap?.Base64);
            if (art is not null) context.DrawImage(art, new(x, yPos, 35, 35));
            Text(context, node.NowPlayingTrack, new(x + 41, yPos), 10, Brush("TextPrimaryBrush"), 99);
            Text(context, node.NowPlayingArtist, new(x + 41, yPos + 16), 9, Brush("TextSecondaryBrush"), 99);
            Text(context, node.NowPlayingQualityLabel, new(x, yPos + 41), 8, Brush("TextSecondaryBrush"), 140);
        }
        // Services are joined with " · ", and active ones get a ▶ prefix; the line is trimmed to
        // 140 units.
        if (node.HasAvailableServices) Text(context, string.Join(" · ", node.AvailableServices.Select(service => service.IsActive ? $"▶ {service.Name}" : service.Name)), new(x, rect.Bottom - 24), 8, Brush("TextSecondaryBrush"), 140);
        // A 2-unit strip in the room's color along the card's bottom edge, inset 8 on each side.
        if (node.RoomColorHex is { } roomColor)
            context.DrawRectangle(new SolidColorBrush(Color.Parse(roomColor)), null, new Rect(rect.X + 8, rect.Bottom - 5, rect.Width - 16, 2));
        foreach (var port in node.Ports)
            context.DrawEllipse(Brush("CardSurfaceBrush"), new Pen(ConnectionBrush(port.CompatibleConnectionType), 2), PortPosition(node, port), 4, 4);
    }

    /// <summary>
    /// Looks the key up for the current theme variant; a missing resource or one that is not a
    /// brush falls back to gray.
    /// </summary>
    internal IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;
    /// <summary>
    /// The key is built from the enum name, for example ConnOpticalColor for Optical, and must hold
    /// a Color; a new brush is made on every call.
    /// </summary>
    internal IBrush ConnectionBrush(ConnectionType type) => this.TryFindResource($"Conn{type}Color", ActualThemeVariant, out var value) && value is Color color ? new SolidColorBrush(color) : Brushes.Gray;

    /// <summary>
    /// Returns a cached bitmap for the base64 text and decodes it on first use; null or whitespace
    /// input gives null without touching the cache.
    /// </summary>
    private Bitmap? Image(string? data)
    {
        if (string.IsNullOrWhiteSpace(data)) return null;
        // Pruning starts only after the cache passes twice the node count plus 10 entries; with 5
        // nodes that is 21 entries. Only images still used as a thumbnail or album art by some
        // node are kept.
        if (_images.Count > _model.Nodes.Count * 2 + 10)
        {
            var current = _model.Nodes.SelectMany(node => new[] { node.Thumbnail?.Base64, node.AlbumArtBitmap?.Base64 }).ToHashSet();
            // The keys are copied with ToArray first because entries are removed from the
            // dictionary inside the loop.
            foreach (var stale in _images.Keys.Where(key => !current.Contains(key)).ToArray()) { _images[stale]?.Dispose(); _images.Remove(stale); }
        }
        if (!_images.TryGetValue(data, out var bitmap)) _images[data] = bitmap = ImageUtilities.DecodeBase64(data);
        return bitmap;
    }

    /// <summary>
    /// Draws one line, cut with an ellipsis at width; null or empty text draws nothing, and width
    /// is kept at 1 or more. The font family is the inherited TextElement value for this control.
    /// </summary>
    internal void Text(DrawingContext context, string text, Point at, double size, IBrush brush, double width, bool bold = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        var format = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this), style: FontStyle.Normal, weight: bold ? FontWeight.SemiBold : FontWeight.Normal), size, brush) { MaxTextWidth = Math.Max(1, width), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        context.DrawText(format, at);
    }

    private void DrawWire(DrawingContext context, Point start, Point end, ConnectionType type, bool selected, bool flowing)
    {
        var brush = ConnectionBrush(type);
        var geometry = Curve(start, end);
        // A flowing wire draws its base stroke at 45% opacity and lays an animated dashed stroke
        // over it; Optical wires get a 3/3 dash in the base stroke.
        using (context.PushOpacity(flowing ? 0.45 : 1))
            context.DrawGeometry(null, new Pen(brush, selected ? 3 : 1.7, type == ConnectionType.Optical ? new DashStyle([3, 3], 0) : null), geometry);
        // The dash period is 3 + 3.5 = 6.5, so taking the offset modulo 6.5 keeps it within one
        // period while it advances 8.4 units per second.
        if (flowing)
            context.DrawGeometry(null, new Pen(brush, 3, new DashStyle([3, 3.5], -(_clock.Elapsed.TotalSeconds * 8.4 % 6.5)), PenLineCap.Round), geometry);
    }

    /// <summary>
    /// Links use a quadratic arc whose control point sits 50 units above the higher endpoint. Wires
    /// use a cubic curve that leaves the start going down and enters the end from above, with
    /// handles 45% of the vertical gap, at least 40. Example: start y 100 and end y 300 give
    /// handles at y 190 and y 210.
    /// </summary>
    private static StreamGeometry Curve(Point start, Point end, bool link = false)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(start, false);
        if (link) ctx.QuadraticBezierTo(new((start.X + end.X) / 2, Math.Min(start.Y, end.Y) - 50), end);
        else
        {
            var offset = Math.Max(40, Math.Abs(end.Y - start.Y) * .45);
            ctx.CubicBezierTo(new(start.X, start.Y + offset), new(end.X, end.Y - offset), end);
        }
        ctx.EndFigure(false);
        return geometry;
    }
    internal static Rect NodeBounds(DeviceNodeViewModel node) => new(node.CanvasLeft, node.CanvasTop, NodeWidth, node.CardContentHeight);
    private static Rect RoomBounds(RoomViewModel room) => new(room.X, room.Y, room.Width, room.Height);
    internal static Point PortPosition(DeviceNodeViewModel node, PortDefinition port)
    {
        // Ports on the same side, ordered by PortIndex, are spread evenly across the card width.
        var sidePorts = node.Ports.Where(item => item.Side == port.Side).OrderBy(item => item.PortIndex).ToArray();
        var index = Array.IndexOf(sidePorts, port);
        // Port i of n sits at width·(i+1)/(n+1); three ports land at 40, 80 and 120. Bottom ports
        // sit on the bottom edge and ports on any other side on the top edge. A port missing from
        // node.Ports gets index −1 and lands on the left edge.
        return new(node.CanvasLeft + NodeWidth * (index + 1) / (sidePorts.Length + 1), node.CanvasTop + (port.Side == PortSide.Bottom ? node.CardContentHeight : 0));
    }
    private Point Endpoint(DeviceNodeViewModel node, string id, bool output)
    {
        // Uses the stored port id first, then the first port of the needed direction; with no port
        // at all, the end sits at the card's horizontal center, on the bottom for outputs and the
        // top for inputs.
        var port = node.Ports.FirstOrDefault(item => item.Id == id) ?? node.Ports.FirstOrDefault(item => item.IsOutput == output);
        return port is null ? new(node.CanvasLeft + 80, node.CanvasTop + (output ? node.CardContentHeight : 0)) : PortPosition(node, port);
    }
    private (Point Start, Point End)? Endpoints(ConnectionViewModel connection)
    {
        // Nodes are matched by DeviceId and the first match wins; if either node is missing the
        // result is null, and callers skip drawing and hit testing for that connection.
        var source = _model.Nodes.FirstOrDefault(node => node.DeviceId == connection.SourceDeviceId);
        var target = _model.Nodes.FirstOrDefault(node => node.DeviceId == connection.TargetDeviceId);
        return source is null || target is null ? null : (Endpoint(source, connection.SourcePortId, true), Endpoint(target, connection.TargetPortId, false));
    }
    private (Point Leader, Point Member)? LinkPoints(DeviceLinkViewModel link)
    {
        var leader = _model.Nodes.FirstOrDefault(node => node.DeviceId == link.LeaderDeviceId);
        var member = _model.Nodes.FirstOrDefault(node => node.DeviceId == link.MemberDeviceId);
        // Links attach to a fixed spot on each card, 80 across and 65 down, not to a port.
        return leader is null || member is null ? null : (new(leader.CanvasLeft + 80, leader.CanvasTop + 65), new(member.CanvasLeft + 80, member.CanvasTop + 65));
    }

    /// <summary>
    /// Searches nodes topmost first. The 9-pixel screen radius becomes 9 / zoom in world units, so
    /// at zoom 2 a port counts within 4.5 units.
    /// </summary>
    private PortHit? HitPort(Point point) => _model.Nodes.Reverse().SelectMany(node => node.Ports.Select(port => new PortHit(node, port, PortPosition(node, port)))).FirstOrDefault(hit => ((Vector)(hit.Position - point)).Length <= 9 / _model.ZoomLevel);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Takes focus so the keyboard shortcuts and Space-panning reach this control.
        Focus();
        var screen = e.GetPosition(this);
        var point = ToWorld(screen);
        var properties = e.GetCurrentPoint(this).Properties;
        _startScreen = screen;
        _startWorld = _pointerWorld = point;
        // A middle or right press pans, and so does any press while Space is held; the offsets are
        // saved so the pan is computed from the start.
        if (properties.IsMiddleButtonPressed || properties.IsRightButtonPressed || _space)
        {
            _panning = true;
            _startOffset = new(_model.CanvasOffsetX, _model.CanvasOffsetY);
            _rightPan = properties.IsRightButtonPressed;
        }
        else if (properties.IsLeftButtonPressed)
        {
            // A rewire check runs first, so grabbing an end handle of the selected wire wins over
            // the port beneath it; after that come ports, nodes, wires, links, rooms, then empty
            // space.
            if (TryRewire(point)) { }
            else if (HitPort(point) is { } port) _wireStart = port;
            else if (_model.Nodes.LastOrDefault(node => NodeBounds(node).Contains(point)) is { } node)
            {
                // A node press clears wire, link and room selection before the node selection is
                // updated.
                ClearWireSelection(); _model.DeselectAllRooms();
                // Pressing an already selected node without a modifier keeps the current
                // multi-selection, so the whole group can be dragged. An unselected node, or any
                // modified press, calls SelectNode with the modifier state as its second argument.
                if (!node.IsSelected || e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    _model.SelectNode(node, e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                // A double-click opens the editor, but only for manually added nodes.
                if (e.ClickCount == 2 && node.IsManualNode) EditRequested?.Invoke(node);
                // Every selected node is recorded, so they all move together.
                foreach (var selected in _model.SelectedNodes)
                    _movingNodes[selected] = new(selected.CanvasLeft, selected.CanvasTop);
            }
            else if (HitConnection(point) is { } connection) SelectWire(connection);
            else if (HitLink(point) is { } link) SelectLink(link);
            else if (_model.Rooms.LastOrDefault(room => RoomBounds(room).Inflate(6).Contains(point)) is { } room)
            {
                ClearWireSelection();
                _model.SelectRoom(room, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                // The room hit area is widened by 6 units, and HitRoomEdge then decides between
                // resizing and moving.
                _movingRoom = room; _roomStart = RoomBounds(room); _resizeEdge = HitRoomEdge(_roomStart, point);
                // Moving a room carries the nodes it contains, tested with NodeWidth and a fixed
                // height of 130; a resize moves no nodes.
                if (_resizeEdge == ResizeEdge.None)
                    foreach (var item in _model.Nodes.Where(node => room.ContainsNode(node, NodeWidth, 130)))
                        _movingNodes[item] = new(item.CanvasLeft, item.CanvasTop);
            }
            else { ClearWireSelection(); _model.ClearSelection(); _model.DeselectAllRooms(); _selecting = true; }
        }
        else return;
        // Capture is reached only when a gesture began; a press with no left, middle or right
        // button (and no Space) returned above without handling the event. A press on empty space
        // clears all selection and starts a marquee.
        e.Pointer.Capture(this);
        SelectionChanged?.Invoke();
        InvalidateVisual();
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var screen = e.GetPosition(this);
        _pointerWorld = ToWorld(screen);
        // Total pointer travel since the press in world units, so dragged items stay under the
        // pointer at any zoom.
        var delta = _pointerWorld - _startWorld;
        if (_panning)
        {
            // Panning uses the screen delta because the canvas offsets are in screen pixels.
            var drag = screen - _startScreen;
            _model.CanvasOffsetX = _startOffset.X + drag.X;
            _model.CanvasOffsetY = _startOffset.Y + drag.Y;
        }
        else if (_selecting)
        {
            // Rect built from two corners is normalized, so the marquee works in any drag
            // direction.
            var rect = new Rect(_startWorld, _pointerWorld);
            _model.SelectNodesInRect(rect.X, rect.Y, rect.Width, rect.Height);
            SelectionChanged?.Invoke();
        }
        else
        {
            foreach (var (node, start) in _movingNodes)
            {
                node.CanvasLeft = start.X + delta.X; node.CanvasTop = start.Y + delta.Y;
            }
            if (_movingRoom is { } room)
            {
                // With no edge grabbed the room moves from its start bounds; otherwise ResizeRoom
                // recomputes its bounds.
                if (_resizeEdge == ResizeEdge.None)
                {
                    room.X = _roomStart.X + delta.X; room.Y = _roomStart.Y + delta.Y;
                }
                else ResizeRoom(room, delta);
                // OnRoomBoundsChanging fires on every move, while OnRoomChanged runs once in
                // CommitMovement at the end of the gesture.
                _model.OnRoomBoundsChanging();
            }
        }
        // During a gesture each move repaints. When idle, the tooltip names the port under the
        // pointer as label · direction · connection type, and is cleared when no port is hit.
        if (_wireStart is not null || _selecting || _movingNodes.Count > 0 || _movingRoom is not null || _panning)
            InvalidateVisual();
        else
            ToolTip.SetTip(this, HitPort(_pointerWorld) is { } port ? $"{port.Port.Label} · {(port.Port.IsOutput ? "Output" : "Input")} · {port.Port.CompatibleConnectionType.GetDisplayName()}" : null);
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A right-button pan that moved less than 4 pixels counts as a click and opens the context
        // menu; a longer drag stays a pan.
        var byClick = _rightPan && ((Vector)(e.GetPosition(this) - _startScreen)).Length < 4;
        // A wire is made only when the release is on a port of a different node, with the opposite
        // direction and the same connection type; any other release just ends the drag.
        if (_wireStart is { } start && HitPort(ToWorld(e.GetPosition(this))) is { } end && !ReferenceEquals(start.Node, end.Node) && start.Port.IsOutput != end.Port.IsOutput && start.Port.CompatibleConnectionType == end.Port.CompatibleConnectionType)
        {
            // The old connection is removed only here, so a failed rewire leaves it in place.
            if (_rewiring is { } old) _model.RemoveConnection(old);
            // Source and destination are swapped as needed so the source is always the output
            // port, whichever end the drag began on.
            var source = start.Port.IsOutput ? start : end;
            var destination = start.Port.IsOutput ? end : start;
            _model.AddConnection(new(source.Node.DeviceId, destination.Node.DeviceId, source.Port.CompatibleConnectionType, source.Port.Id, destination.Port.Id));
        }
        // CommitMovement has to run before ResetGesture clears the moved nodes and room. Releasing
        // capture may raise capture-lost, whose second commit then finds nothing left to commit.
        CommitMovement(); ResetGesture(); e.Pointer.Capture(null);
        // The menu opens after the reset, so no gesture is left active behind it.
        if (byClick) ShowContext(ToWorld(e.GetPosition(this)));
        e.Handled = true;
    }
    /// <summary>
    /// Losing capture ends the gesture like a release: positions already set are kept and reported
    /// to the model.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { CommitMovement(); ResetGesture(); base.OnPointerCaptureLost(e); }
    /// <summary>
    /// Reports each dragged node and the pressed room to the model once, at the end of a gesture.
    /// </summary>
    private void CommitMovement()
    {
        foreach (var node in _movingNodes.Keys)
            _model.OnNodeMoved(node);
        if (_movingRoom is { } room)
            _model.OnRoomChanged(room);
    }
    /// <summary>
    /// Clears only gesture state; wire, link, node and room selection stay as they are.
    /// </summary>
    private void ResetGesture() { _panning = _selecting = _rightPan = false; _movingNodes.Clear(); _movingRoom = null; _wireStart = null; _rewiring = null; InvalidateVisual(); }

    private bool TryRewire(Point point)
    {
        // Applies only when a wire is selected and the press is within 10 screen pixels of one of
        // its ends.
        if (_selectedWire is not { } connection || Endpoints(connection) is not var (start, end) || (((Vector)(start - point)).Length >= 10 / _model.ZoomLevel && ((Vector)(end - point)).Length >= 10 / _model.ZoomLevel)) return false;
        // If both ends are in range, the source end counts as grabbed.
        var source = ((Vector)(start - point)).Length < 10 / _model.ZoomLevel;
        // The grabbed end is loose, so the new wire drag starts from the node at the other, fixed
        // end.
        var node = _model.Nodes.FirstOrDefault(item => item.DeviceId == (source ? connection.TargetDeviceId : connection.SourceDeviceId));
        var id = source ? connection.TargetPortId : connection.SourcePortId;
        // The fixed port is found by its stored id, else by the first port with the direction that
        // end needs and the connection's type.
        var port = node?.Ports.FirstOrDefault(item => item.Id == id) ?? node?.Ports.FirstOrDefault(item => item.IsOutput == !source && item.CompatibleConnectionType == connection.Type);
        if (node is null || port is null) return false;
        // From here the release handler treats the drag like a new wire and replaces _rewiring on
        // success.
        _wireStart = new(node, port, PortPosition(node, port)); _rewiring = connection; return true;
    }
    /// <summary>
    /// Tests against a 14-pixel-wide stroke along the drawn curve, scaled to world units, checking
    /// the last-drawn connection first.
    /// </summary>
    private ConnectionViewModel? HitConnection(Point point) => _model.Connections.Reverse().FirstOrDefault(connection => Endpoints(connection) is var (start, end) && Curve(start, end).StrokeContains(new Pen(Brushes.Black, 14 / _model.ZoomLevel), point));
    private DeviceLinkViewModel? HitLink(Point point) => _model.Links.Reverse().FirstOrDefault(link => LinkPoints(link) is var (leader, member) && Curve(leader, member, true).StrokeContains(new Pen(Brushes.Black, 14 / _model.ZoomLevel), point));
    /// <summary>
    /// Clears the IsSelected flags as well as the fields, so the old wire or link stops drawing
    /// highlighted.
    /// </summary>
    private void ClearWireSelection() { if (_selectedWire is not null) _selectedWire.IsSelected = false; if (_selectedLink is not null) _selectedLink.IsSelected = false; _selectedWire = null; _selectedLink = null; }
    /// <summary>
    /// Selecting a wire drops node and room selection and shows the wire's details in the selection
    /// panel; SelectLink below does the same for a link.
    /// </summary>
    private void SelectWire(ConnectionViewModel wire) { ClearWireSelection(); _model.ClearSelection(); _model.DeselectAllRooms(); _selectedWire = wire; wire.IsSelected = true; _model.SelectionPanel.UpdateConnectionSelection(wire, _model.Nodes); }
    private void SelectLink(DeviceLinkViewModel link) { ClearWireSelection(); _model.ClearSelection(); _model.DeselectAllRooms(); _selectedLink = link; link.IsSelected = true; _model.SelectionPanel.UpdateDeviceLinkSelection(link, _model.Nodes); }

    internal void DeleteSelection()
    {
        // When a wire is selected, only that wire is removed; otherwise the selected nodes and
        // rooms are removed.
        if (_selectedWire is not null) _model.RemoveConnection(_selectedWire);
        else { _model.RemoveSelectedNodes(); _model.RemoveSelectedRooms(); }
        ClearWireSelection(); _model.ClearSelection(); SelectionChanged?.Invoke();
    }
    /// <summary>
    /// Builds the menu from what lies under the point, checking a node, then a wire, then a room
    /// with unwidened bounds, then empty canvas.
    /// </summary>
    private void ShowContext(Point point)
    {
        var menu = new ContextMenu();
        void Add(string label, Action action)
        {
            var item = new MenuItem { Header = label }; item.Click += (_, _) => action(); menu.Items.Add(item);
        }
        if (_model.Nodes.LastOrDefault(node => NodeBounds(node).Contains(point)) is { } node)
        {
            ClearWireSelection(); _model.DeselectAllRooms();
            // A right-click on an unselected node selects it; on a selected node the
            // multi-selection stays, so Remove acts on the whole group.
            if (!node.IsSelected) _model.SelectNode(node);
            if (node.IsManualNode) Add("Edit component…", () => EditRequested?.Invoke(node));
            Add("Remove selected components", DeleteSelection);
        }
        else if (HitConnection(point) is { } connection)
        {
            SelectWire(connection); Add("Remove connection", DeleteSelection);
        }
        else if (_model.Rooms.LastOrDefault(room => RoomBounds(room).Contains(point)) is { } room)
        {
            ClearWireSelection(); _model.SelectRoom(room); Add("Remove room", () => _model.RemoveRoom(room));
        }
        else
        {
            Add("Add component…", () => _model.OpenAddNodeDialogCommand.Execute(null)); Add("Add room…", () => _model.OpenAddRoomDialogCommand.Execute(null)); Add("Auto-detect…", () => _model.OpenAutoDetectCommand.Execute(null)); Add("Fit to view", Fit);
        }
        // The menu is set as the control's ContextMenu and then opened here at the click.
        ContextMenu = menu; menu.Open(this); SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Each wheel unit multiplies the zoom by 1.12, and negative deltas zoom out, around the
    /// pointer position.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) { Zoom(Math.Pow(1.12, e.Delta.Y), e.GetPosition(this)); e.Handled = true; }
    /// <summary>
    /// Keeps the world point under the focal position fixed. Example: zoom 1, offset 0, focal (200,
    /// 100), multiplier 2 give offset (−200, −100), and world (200, 100) still maps to screen (200,
    /// 100). The zoom is clamped to 0.4–2.5, so at a limit the multiplier is partly ignored.
    /// </summary>
    internal void Zoom(double multiplier, Point? focal = null)
    {
        var screen = focal ?? new Point(Bounds.Width / 2, Bounds.Height / 2);
        var before = ToWorld(screen);
        _model.ZoomLevel = Math.Clamp(_model.ZoomLevel * multiplier, 0.4, 2.5);
        _model.CanvasOffsetX = screen.X - before.X * _model.ZoomLevel;
        _model.CanvasOffsetY = screen.Y - before.Y * _model.ZoomLevel;
        ViewportChanged?.Invoke();
    }
    /// <summary>
    /// Shifts the offsets in screen pixels; unlike Zoom and Fit it does not raise ViewportChanged.
    /// </summary>
    internal void Pan(double x, double y) { _model.CanvasOffsetX += x; _model.CanvasOffsetY += y; }
    internal Rect ContentBounds()
    {
        var rects = _model.Nodes.Select(NodeBounds).Concat(_model.Rooms.Select(RoomBounds)).ToArray();
        // Union of all card and room bounds plus a 55-unit margin; an empty model gives a 640×400
        // area at the origin.
        return rects.Length == 0 ? new(0, 0, 640, 400) : rects.Aggregate((a, b) => a.Union(b)).Inflate(55);
    }
    internal void Fit()
    {
        var bounds = ContentBounds();
        // Zoom that fits the content into the view minus 40 pixels, clamped to 0.4–1.5, a lower
        // maximum than wheel zoom. Example: an 840×440 view and 800×400 content give zoom 1.
        _model.ZoomLevel = Math.Clamp(Math.Min(Math.Max(1, Bounds.Width - 40) / bounds.Width, Math.Max(1, Bounds.Height - 40) / bounds.Height), .4, 1.5);
        // Centers the scaled content, then moves it so its left and top edges take their share of
        // the free space.
        _model.CanvasOffsetX = (Bounds.Width - bounds.Width * _model.ZoomLevel) / 2 - bounds.X * _model.ZoomLevel;
        _model.CanvasOffsetY = (Bounds.Height - bounds.Height * _model.ZoomLevel) / 2 - bounds.Y * _model.ZoomLevel;
        ViewportChanged?.Invoke();
    }
    internal void CenterNewNode(DeviceNodeViewModel node)
    {
        // The placement is worked out from the viewport size, zoom, offsets and card size; the
        // result is saved through OnNodeMoved and the node is selected.
        var position = ViewportNodePlacement.CenterNode(Math.Max(1, Bounds.Width), Math.Max(1, Bounds.Height), _model.ZoomLevel, _model.CanvasOffsetX, _model.CanvasOffsetY, NodeWidth, node.CardContentHeight);
        node.CanvasLeft = position.X; node.CanvasTop = position.Y;
        _model.OnNodeMoved(node);
        _model.SelectNode(node);
        SelectionChanged?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space only arms panning here; the pan starts on the next pointer press.
        if (e.Key == Key.Space) _space = true;
        else if (e.Key is Key.Delete or Key.Back) DeleteSelection();
        else if (e.Key == Key.Escape)
        {
            // Ends any gesture and clears every kind of selection.
            ResetGesture(); ClearWireSelection(); _model.ClearSelection(); _model.DeselectAllRooms(); SelectionChanged?.Invoke();
        }
        else if (e.Key is Key.OemPlus or Key.Add) Zoom(1.12);
        else if (e.Key is Key.OemMinus or Key.Subtract) Zoom(1 / 1.12);
        else if (e.Key == Key.Home) Fit();
        else if (e.Key == Key.F6 && _model.Nodes.Count > 0)
        {
            // Cycling starts from the single selected node; with none or several selected it
            // starts at −1. Example: 4 nodes and none selected, F6 picks index 0 and Shift+F6
            // picks (−1 − 1 + 4) % 4 = 2.
            var current = _model.SelectedNodes.Count == 1 ? _model.Nodes.IndexOf(_model.SelectedNodes[0]) : -1;
            var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
            var next = _model.Nodes[(current + step + _model.Nodes.Count) % _model.Nodes.Count];
            ClearWireSelection(); _model.DeselectAllRooms(); _model.SelectNode(next);
            // The accessible name is updated so screen readers announce the newly selected
            // component.
            AutomationProperties.SetName(this, $"{next.DeviceName}, {next.ModelName}. Arrow keys move; Enter edits; Delete removes. F6 selects the next component.");
            SelectionChanged?.Invoke();
        }
        else if (e.Key == Key.A && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            ClearWireSelection(); _model.DeselectAllRooms(); _model.ClearSelection(); foreach (var node in _model.Nodes) _model.SelectNode(node, true); SelectionChanged?.Invoke();
        }
        else if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // Arrow keys step 5 world units, or 20 with Shift.
            var amount = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 20.0 : 5.0;
            var delta = new Vector(e.Key == Key.Left ? -amount : e.Key == Key.Right ? amount : 0, e.Key == Key.Up ? -amount : e.Key == Key.Down ? amount : 0);
            // With nothing selected, the view pans 8 times the step in the opposite direction;
            // Shift+Right shifts the offset by −160 pixels.
            if (_model.SelectedNodes.Count == 0) Pan(-delta.X * 8, -delta.Y * 8);
            // Each moved node is reported at once, since there is no release step to commit it.
            foreach (var node in _model.SelectedNodes) { node.CanvasLeft += delta.X; node.CanvasTop += delta.Y; _model.OnNodeMoved(node); }
        }
        else if (e.Key == Key.Enter && _model.SelectedNodes is [{ IsManualNode: true }]) EditRequested?.Invoke(_model.SelectedNodes[0]);
        else return;
        // Only keys that reached an action are marked handled; any other key returned early.
        e.Handled = true;
    }
    protected override void OnKeyUp(KeyEventArgs e) { if (e.Key == Key.Space) _space = false; base.OnKeyUp(e); }
    /// <summary>
    /// Within 8 units of an edge counts as a hit, and top and bottom are checked together with left
    /// and right so corners win; a point near the top-left corner gives NW.
    /// </summary>
    private static ResizeEdge HitRoomEdge(Rect rect, Point point)
    {
        bool left = Math.Abs(point.X - rect.Left) < 8, right = Math.Abs(point.X - rect.Right) < 8;
        bool top = Math.Abs(point.Y - rect.Top) < 8, bottom = Math.Abs(point.Y - rect.Bottom) < 8;
        if (top) return left ? ResizeEdge.NW : right ? ResizeEdge.NE : ResizeEdge.N;
        if (bottom) return left ? ResizeEdge.SW : right ? ResizeEdge.SE : ResizeEdge.S;
        return left ? ResizeEdge.W : right ? ResizeEdge.E : ResizeEdge.None;
    }
    private void ResizeRoom(RoomViewModel room, Vector delta)
    {
        // New bounds are computed from the start bounds, and only the grabbed edges move.
        double left = _roomStart.Left, right = _roomStart.Right, top = _roomStart.Top, bottom = _roomStart.Bottom;
        // Each edge is held back from the opposite one by the minimum size of 120×80. Example:
        // dragging the west edge of a 300-wide room 250 to the right stops it at width 120.
        if (_resizeEdge is ResizeEdge.W or ResizeEdge.NW or ResizeEdge.SW) left = Math.Min(right - 120, left + delta.X);
        if (_resizeEdge is ResizeEdge.E or ResizeEdge.NE or ResizeEdge.SE) right = Math.Max(left + 120, right + delta.X);
        if (_resizeEdge is ResizeEdge.N or ResizeEdge.NW or ResizeEdge.NE) top = Math.Min(bottom - 80, top + delta.Y);
        if (_resizeEdge is ResizeEdge.S or ResizeEdge.SW or ResizeEdge.SE) bottom = Math.Max(top + 80, bottom + delta.Y);
        (room.X, room.Y, room.Width, room.Height) = (left, top, right - left, bottom - top);
    }
    /// <summary>
    /// Any collection change re-syncs the item subscriptions and repaints.
    /// </summary>
    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) { ObserveItems(); InvalidateVisual(); }
    private void ObserveItems()
    {
        // The model's current nodes, rooms, connections and links, gathered as one set for the
        // diff.
        var current = _model.Nodes.Cast<INotifyPropertyChanged>().Concat(_model.Rooms).Concat(_model.Connections).Concat(_model.Links).ToHashSet();
        // Unsubscribing removed items keeps them from causing repaints after they leave the model.
        foreach (var removed in _observed.Except(current)) removed.PropertyChanged -= ModelChanged;
        foreach (var added in current.Except(_observed)) added.PropertyChanged += ModelChanged;
        _observed.Clear(); _observed.UnionWith(current);
        // If the selected wire or link is gone from the model, its selection is cleared and the
        // panel falls back to the node selection.
        if (_selectedWire is not null && !_model.Connections.Contains(_selectedWire) || _selectedLink is not null && !_model.Links.Contains(_selectedLink)) { ClearWireSelection(); _model.SelectionPanel.UpdateSelection(_model.SelectedNodes); SelectionChanged?.Invoke(); }
    }
    private void ModelChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();
    private void Animate(object? sender, EventArgs e)
    {
        // Repaints only while some wire carries audio or any link exists, since only those have
        // moving dashes.
        if (_model.Connections.Any(connection => connection.IsAudioFlowing) || _model.Links.Count > 0) InvalidateVisual();
    }
    public void Dispose()
    {
        // Stops the timer and removes every handler attached in the constructor and in
        // ObserveItems.
        _animation.Stop(); _animation.Tick -= Animate;
        _model.Nodes.CollectionChanged -= CollectionChanged;
        _model.Rooms.CollectionChanged -= CollectionChanged;
        _model.Connections.CollectionChanged -= CollectionChanged;
        _model.Links.CollectionChanged -= CollectionChanged;
        _model.PropertyChanged -= ModelChanged;
        foreach (var item in _observed) item.PropertyChanged -= ModelChanged;
        // Cached bitmaps are disposed here because they are not disposed anywhere else outside
        // pruning.
        foreach (var image in _images.Values) image?.Dispose();
        _images.Clear(); _observed.Clear();
    }
}
