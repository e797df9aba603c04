/*
 * Holds the editable state of a room rectangle on the canvas: its position, size, name, colour and
 * selection. Width and height are held at or above fixed minimums, both in the constructor and in
 * the setters. Colours are accepted only as "#" followed by six hex digits; anything else keeps
 * the previous colour or falls back to the first palette entry. ToModel turns the current values
 * back into a RoomModel, and ContainsNode tests whether a node's centre lies inside the room. A
 * small companion class pairs a fixed colour string with a selection flag.
 */
using System;
using System.Globalization;
using System.Linq;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels
{
    public sealed class RoomViewModel : OverviewViewModel
    {
        public static readonly string[] Palette =
        [
            "#4A90D9", "#5BA85A", "#D97B4A", "#9B67C8",
            "#C85A5A", "#4AABAB", "#C8A54A", "#7A8CB0"
        ];

        /// <summary>
        /// Assigning a width of 50 stores 120, and a height of 30 stores 80.
        /// </summary>
        private const double MinWidth = 120;
        private const double MinHeight = 80;

        private string _name;
        private double _x;
        private double _y;
        private double _width;
        private double _height;
        private bool _isSelected;
        private string _colorHex;

        public string Id { get; }
        public string Name { get => _name; set => SetField(ref _name, value); }
        public double X { get => _x; set => SetField(ref _x, value); }
        public double Y { get => _y; set => SetField(ref _y, value); }
        public double Width { get => _width; set => SetField(ref _width, Math.Max(MinWidth, value)); }
        public double Height { get => _height; set => SetField(ref _height, Math.Max(MinHeight, value)); }
        public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

        public string ColorHex
        {
            get => _colorHex;
            set
            {
                // The comparison ignores case, so changing "#4A90D9" to "#4a90d9" is treated as no
                // change and raises nothing.
                if (string.Equals(_colorHex, value, StringComparison.OrdinalIgnoreCase))
                    return;

                // An invalid value is ignored without error and the old colour stays.
                if (!IsValidColor(value))
                    return;

                _colorHex = value;
                OnPropertyChanged();
            }
        }

        public RoomViewModel(RoomModel model)
        {
            Id = model.Id; _name = model.Name; _x = model.X; _y = model.Y;
            // The constructor writes the fields directly, so a model of width 50 becomes 120
            // without raising change notifications.
            _width = Math.Max(MinWidth, model.Width); _height = Math.Max(MinHeight, model.Height);
            _colorHex = IsValidColor(model.Color) ? model.Color : Palette[0];
        }

        /// <summary>
        /// Requires exactly 7 characters starting with '#' and hex after it. "#ABC" fails the
        /// length test and "#12G456" fails the parse.
        /// </summary>
        private static bool IsValidColor(string? value)
            => value is { Length: 7 } && value[0] == '#' &&
               uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// The saved width and height are already clamped, so saving a room with an undersized
        /// model writes the minimum sizes.
        /// </summary>
        public RoomModel ToModel() => new(Id, Name, X, Y, Width, Height, ColorHex);

        /// <summary>Whether the centre of a node of the given size falls inside this room's bounds.</summary>
        public bool ContainsNode(DeviceNodeViewModel node, double nodeW = 160, double nodeH = 130)
        {
            // Node sizes default to 160 by 130. A node at (100, 100) has its centre at (180, 165),
            // which lies inside a room at (0, 0) of size 200 by 200. The edges count as inside.
            double cx = node.CanvasLeft + nodeW / 2;
            double cy = node.CanvasTop + nodeH / 2;
            return cx >= X && cx <= X + Width && cy >= Y && cy <= Y + Height;
        }
    }

    public sealed class RoomColorOptionViewModel(string colorHex) : OverviewViewModel
    {
        private bool _isSelected;

        public string ColorHex { get; } = colorHex;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }
    }
}
