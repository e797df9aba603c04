using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ValsaNia.Contracts.Presentation;
using ValsaNia.Features.MediaBrowser.UI;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Mac.Controls.General;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

/// <summary>
/// Avalonia images, brushes, commands and timers for the generic Media Browser view models.
/// </summary>
internal sealed class AvaloniaMediaBrowserUiServices : MediaBrowserUiServices<IImage, IBrush>
{
    private static readonly Geometry FolderGeometry = Geometry.Parse("M1,3 L6,3 8,5 15,5 15,13 1,13 Z");
    private static readonly Geometry DriveGeometry = Geometry.Parse("M1,5 L15,5 15,11 1,11 Z M12,8 L13,8");
    private static readonly Geometry FileGeometry = Geometry.Parse("M3,1 L10,1 13,4 13,15 3,15 Z M7,12 A1.5,1.5 0 1 1 7,11.9 M8.5,11.5 L8.5,5 11,6");
    private static readonly Geometry NetworkGeometry = Geometry.Parse("M2,2 L14,2 14,9 2,9 Z M8,9 L8,13 M4,13 L12,13");

    public override IImage? DecodeImage(ImageData image) =>
        image is null ? null : ImageUtilities.DecodeBase64(image.Base64);

    /// <summary>
    /// No shell icons here: a plain outline for a folder, drive, network place or file.
    /// </summary>
    public override IImage GetFileIcon(string path, bool isDirectory, bool isDrive = false, bool usePathIcon = false)
    {
        Geometry geometry = path.StartsWith("shell:Network", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"\\", StringComparison.Ordinal)
            ? NetworkGeometry
            : isDrive || path.Equals("shell:ThisPC", StringComparison.OrdinalIgnoreCase) ? DriveGeometry
            : isDirectory ? FolderGeometry : FileGeometry;
        return new DrawingImage(new GeometryDrawing
        {
            Geometry = geometry,
            Pen = new Pen(Brushes.Gray, 1),
            Brush = isDirectory ? new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)) : null
        });
    }

    public override IImage InvertImage(IImage image) => image.Invert();

    public override IBrush GetImageBackground(IImage image) => ImageUtilities.BackgroundFor(image);

    public override IBrush CreateBrush(byte red, byte green, byte blue) => new SolidColorBrush(Color.FromRgb(red, green, blue));

    public override ICommand CreateCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) =>
        new RelayCommand(execute, canExecute);

    public override void InvalidateCommands() => CommandRequery.InvalidateRequerySuggested();

    public override IMediaBrowserTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(interval, tick);

    private sealed class Timer : IMediaBrowserTimer
    {
        private readonly DispatcherTimer _timer;

        public Timer(TimeSpan interval, Action tick)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (_, _) => tick();
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();

        public void Dispose() => _timer.Stop();
    }
}
