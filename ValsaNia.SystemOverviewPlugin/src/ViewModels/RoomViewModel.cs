using System.Windows.Media;
using ValsaNia.Controls;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// Observable view-model for a single room overlay zone on the canvas.
/// Coordinates are in *world* space; the parent canvas translate transform
/// applies zoom and pan on top.
/// </summary>
public sealed class RoomViewModel : BaseViewModel
{
    // Preset palette — one colour per numbered room group
    public static readonly string[] Palette =
    {
        "#4A90D9",  // 1 blue
        "#5BA85A",  // 2 green
        "#D97B4A",  // 3 orange
        "#9B67C8",  // 4 purple
        "#C85A5A",  // 5 red
        "#4AABAB",  // 6 teal
        "#C8A54A",  // 7 amber
        "#7A8CB0",  // 8 slate
    };

    private string _name;
    private double _x;
    private double _y;
    private double _width;
    private double _height;
    private bool _isSelected;
    private string _colorHex;

    // ── Identity ─────────────────────────────────────────────────────────────

    public string Id { get; }

    // ── Display properties ────────────────────────────────────────────────────

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    /// <summary>World X position in device-pixel units.</summary>
    public double X
    {
        get => _x;
        set => SetField(ref _x, value);
    }

    /// <summary>World Y position in device-pixel units.</summary>
    public double Y
    {
        get => _y;
        set => SetField(ref _y, value);
    }

    public double Width
    {
        get => _width;
        // Width never drops below 120, so a resize cannot collapse the zone; a value of 50 is
        // stored as 120.
        set => SetField(ref _width, Math.Max(120, value));
    }

    public double Height
    {
        get => _height;
        // Height has a floor of 80, matching the one applied in the constructor.
        set => SetField(ref _height, Math.Max(80, value));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public string ColorHex
    {
        get => _colorHex;
        set
        {
            // The comparison ignores case, so "#4a90d9" and "#4A90D9" count as the same colour and
            // raise no change.
            if (string.Equals(_colorHex, value, StringComparison.OrdinalIgnoreCase)) return;

            // Parsing happens before any field is set, so a bad string throws and leaves the old
            // colour, colour and brush in place.
            var parsedColor = (Color)ColorConverter.ConvertFromString(value)!;

            _colorHex = value;
            MediaColor = parsedColor;
            // A frozen brush cannot change later and may be shared across threads; a new one
            // replaces it on every change.
            ColorBrush = CreateFrozenBrush(parsedColor);

            // All three properties are raised by hand because the colour and brush are derived
            // from the hex text.
            OnPropertyChanged(nameof(ColorHex));
            OnPropertyChanged(nameof(MediaColor));
            OnPropertyChanged(nameof(ColorBrush));
        }
    }

    public Color MediaColor { get; private set; }
    public SolidColorBrush ColorBrush { get; private set; }

    // ── Constructors ─────────────────────────────────────────────────────────

    public RoomViewModel(RoomModel model)
    {
        Id = model.Id;
        _name = model.Name;
        _x = model.X;
        _y = model.Y;
        // The same size floors as the setters apply here, so an undersized stored room loads at
        // least 120 by 80.
        _width = Math.Max(120, model.Width);
        _height = Math.Max(80, model.Height);
        _colorHex = model.Color;
        // An unparseable model colour throws here and the room cannot be built.
        MediaColor = (Color)ColorConverter.ConvertFromString(model.Color)!;
        ColorBrush = CreateFrozenBrush(MediaColor);
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // ── Conversion ────────────────────────────────────────────────────────────

    public RoomModel ToModel() => new(Id, Name, X, Y, Width, Height, ColorHex);

    // ── Hit-test helper ───────────────────────────────────────────────────────

    /// <summary>
    /// Returns true when the centre point of the given node bounding box
    /// falls inside this room's rectangle.
    /// </summary>
    public bool ContainsNode(DeviceNodeViewModel node, double nodeW = 160, double nodeH = 130)
    {
        // Only the node's centre is tested, using the default size of 160 by 130; a node at (100,
        // 50) has its centre at (180, 115). Edges count as inside.
        double cx = node.CanvasLeft + nodeW / 2;
        double cy = node.CanvasTop  + nodeH / 2;
        return cx >= X && cx <= X + Width && cy >= Y && cy <= Y + Height;
    }
}

public sealed class RoomColorOptionViewModel : BaseViewModel
{
    private bool _isSelected;

    public string ColorHex { get; }

    public SolidColorBrush Brush { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public RoomColorOptionViewModel(string colorHex)
    {
        ColorHex = colorHex;
        // The brush is frozen right after creation so it can never be changed once built.
        Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)!);
        Brush.Freeze();
    }
}
