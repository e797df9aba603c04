// Stand-in for SharpVectors' FileSvgReader and WpfDrawingSettings (SharpVectors is not served): reads the <path>
// elements of an SVG (d, fill, fill-opacity) into a WPF DrawingGroup. Other shapes, text and styles are not drawn.
using System.IO;
using System.Windows.Media;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
        public bool OptimizePath { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
    {
        public WpfDrawingSettings Settings { get; } = settings;

        public DrawingGroup Read(TextReader reader)
        {
            var group = new DrawingGroup();
            var svg = XDocument.Load(reader);
            foreach (var path in svg.Descendants().Where(e => e.Name.LocalName == "path"))
            {
                var data = (string?)path.Attribute("d");
                if (string.IsNullOrWhiteSpace(data))
                    continue;

                var fill = (string?)path.Attribute("fill") ?? "#000000";
                Brush? brush = fill == "none" ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString(fill));
                if (brush is not null && double.TryParse((string?)path.Attribute("fill-opacity"), System.Globalization.CultureInfo.InvariantCulture, out var opacity))
                    brush.Opacity = opacity;

                group.Children.Add(new GeometryDrawing(brush, null, Geometry.Parse(data)));
            }

            return group;
        }
    }
}
