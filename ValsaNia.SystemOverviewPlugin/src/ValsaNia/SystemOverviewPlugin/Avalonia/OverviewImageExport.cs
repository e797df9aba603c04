using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Avalonia;

// Renders the topology, with its connection key, to a bitmap off-screen for
// export. The visual sits in no window tree and `Render` draws it directly.
internal static class OverviewImageExport
{
    internal static RenderTargetBitmap Render(TopologyCanvas canvas)
    {
        Rect content = canvas.ContentBounds();
        double width = Math.Max(640, content.Width);
        // The extra 100 units below the topology hold the connection key and logo band; floors of
        // 640 by 360 keep a tiny layout from producing a cramped image.
        double height = Math.Max(360, content.Height) + 100;

        // Larger is crisper; cap it so a sprawling topology cannot request an image
        // whose pixel buffer runs to hundreds of megabytes.
        double scale = Math.Min(2, Math.Min(6000 / width, 6000 / height));
        Size size = new(width, height);

        // Dark themes get the white logo and light ones the black, so the mark contrasts with the
        // surface.
        using (Stream stream = AssetLoader.Open(new Uri("avares://ValsaNia.SystemOverviewPlugin/Assets/Logo"
            + (canvas.ActualThemeVariant == ThemeVariant.Dark ? "White" : "Black") + ".png")))
        using (Bitmap logo = new(stream))
        {
            var visual = new ExportVisual(canvas, content, logo) { Width = width, Height = height };

            // A visual with no parent is measured and arranged explicitly; off-screen,
            // nothing else drives either pass before `Render` runs.
            visual.Measure(size);
            visual.Arrange(new Rect(size));

            // Pixel size is logical size times scale, rounded up and at least 1. A 3000 by 1000
            // layout gets scale 2 and 6000 by 2200 pixels at 192 DPI.
            RenderTargetBitmap target = new(new PixelSize(Math.Max(1, (int)Math.Ceiling(width * scale)),
                Math.Max(1, (int)Math.Ceiling(height * scale))), new Vector(96 * scale, 96 * scale));
            try
            {
                target.Render(visual);
                return target;
            }
            catch
            {
                target.Dispose();
                throw;
            }
        }
    }

    // Carries the canvas through a render pass.
    private sealed class ExportVisual(TopologyCanvas canvas, Rect contentBounds, Bitmap logo) : Control
    {
        public override void Render(DrawingContext context)
        {
            context.DrawRectangle(canvas.Brush("BaseSurfaceBrush"), null, new Rect(Bounds.Size));

            // Shifting by the content origin puts the topology's top-left corner at the image
            // origin.
            using (context.PushTransform(Matrix.CreateTranslation(-contentBounds.X, -contentBounds.Y)))
                canvas.DrawTopology(context, exporting: true);

            // The connection key, repeated on the export so the image stands alone.
            double y = Bounds.Height - 76;
            double x = 24;
            foreach (ConnectionType type in Enum.GetValues<ConnectionType>())
            {
                context.DrawLine(new Pen(canvas.ConnectionBrush(type), 2, lineCap: PenLineCap.Round),
                    new Point(x, y), new Point(x + 15, y));
                canvas.Text(context, type.ToString(), new Point(x + 20, y - 8), 10,
                    canvas.Brush("TextSecondaryBrush"), width: 70);
                // Each key entry takes 85 units: a 15-unit line, a gap, and text capped at 70.
                x += 85;
            }

            // The logo, matched to the current theme; the product title sits alongside it.
            double logoWidth = 30 * logo.Size.Width / logo.Size.Height;
            context.DrawImage(logo, new Rect(24, Bounds.Height - 45, logoWidth, 30));
            canvas.Text(context, "System Overview · product.example",
                new Point(36 + logoWidth, Bounds.Height - 37), 12, canvas.Brush("TextSecondaryBrush"),
                Bounds.Width - logoWidth - 60);
        }
    }
}
