// The WPF view code-behinds name the Media Browser view models without type arguments: ValsaNia.MediaBrowser.Shared's generic ones over WPF types.
global using MediaBrowserWindowViewModel = ValsaNia.Features.MediaBrowser.UI.MediaBrowserWindowViewModel<System.Windows.Media.ImageSource, System.Windows.Media.Brush>;
global using MediaBrowserNavNodeViewModel = ValsaNia.Features.MediaBrowser.UI.MediaBrowserNavNodeViewModel<System.Windows.Media.ImageSource, System.Windows.Media.Brush>;
global using MediaBrowserContentItemViewModel = ValsaNia.Features.MediaBrowser.UI.MediaBrowserContentItemViewModel<System.Windows.Media.ImageSource, System.Windows.Media.Brush>;
global using MediaBrowserUtilityViewModel = ValsaNia.Features.MediaBrowser.UI.MediaBrowserUtilityViewModel<System.Windows.Media.ImageSource, System.Windows.Media.Brush>;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Presentation;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.MediaBrowser.Commands;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Features.MediaBrowser.UI;
using ValsaNia.Infrastructure;
using ValsaNia.Utilities;


namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// WPF images, brushes, commands and timers for the generic Media Browser view models (ValsaNia.MediaBrowser.Shared): shell icons for files,
/// the WPF RelayCommand and CommandManager, a DispatcherTimer.
/// </summary>
internal sealed class WpfMediaBrowserUiServices(WindowsShellIconService shellIcons) : MediaBrowserUiServices<ImageSource, Brush>
{
    public override ImageSource? DecodeImage(ImageData image)
    {
        if (string.IsNullOrEmpty(image?.Base64)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(image.Base64));
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return null;
        }
    }

    public override ImageSource GetFileIcon(string path, bool isDirectory, bool isDrive = false, bool usePathIcon = false) =>
        shellIcons.GetIcon(path, isDirectory, isDrive, usePathIcon) ?? new DrawingImage();

    public override ImageSource InvertImage(ImageSource image) =>
        image is BitmapSource bitmap ? bitmap.CreateInvertedImage() ?? image : image;

    /// <summary>
    /// The average colour of the image's four corners, so a device picture sits on a matching background.
    /// </summary>
    public override Brush GetImageBackground(ImageSource image)
    {
        if (image is not BitmapSource { PixelWidth: > 0, PixelHeight: > 0 } bitmap) return Brushes.Transparent;
        var pixels = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        int[] r = new int[4], g = new int[4], b = new int[4];
        var corners = new[] { (0, 0), (pixels.PixelWidth - 1, 0), (0, pixels.PixelHeight - 1), (pixels.PixelWidth - 1, pixels.PixelHeight - 1) };
        var pixel = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            pixels.CopyPixels(new System.Windows.Int32Rect(corners[i].Item1, corners[i].Item2, 1, 1), pixel, 4, 0);
            (b[i], g[i], r[i]) = (pixel[0], pixel[1], pixel[2]);
        }
        return CreateBrush((byte)r.Average(), (byte)g.Average(), (byte)b.Average());
    }

    public override Brush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    public override System.Windows.Input.ICommand CreateCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) =>
        new RelayCommand(execute, canExecute is null ? null : new Predicate<object?>(canExecute));

    public override void InvalidateCommands() => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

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

/// <summary>
/// The component utilities the Media Browser's context menu offers: those of the non-generic resolver that carry a
/// WPF icon (IAudioComponentUtility&lt;ImageSource&gt;), and those of the active features that offer WPF utilities
/// (the plug-ins' shared cores closed over ImageSource).
/// </summary>
internal sealed class WpfAudioComponentUtilitiesResolver(IAudioComponentUtilitiesResolver utilities, IFeatureManager features) : IAudioComponentUtilitiesResolver<ImageSource>
{
    public IEnumerable<IAudioComponentUtility<ImageSource>> GetUtilitiesFor(IAudioComponent audioComponent) =>
        utilities.GetUtilitiesFor(audioComponent).OfType<IAudioComponentUtility<ImageSource>>()
            .Concat(features.GetAllActiveFeatures().OfType<IProvideAudioComponentUtilities<ImageSource>>()
                .SelectMany(provider => provider.GetUtilitiesFor(audioComponent)))
            .ToArray();
}

/// <summary>
/// The Media Browser as the Windows program shows it: the application mode MediaBrowserFeature registers, activated in
/// the main window (OpenMediaBrowserCommand's handler calls Show).
/// </summary>
internal sealed class WindowsMediaBrowserPresentation(IApplicationModeRegistry modes, IMainWindowStub mainWindow, IEnumerable<IFeature> features)
    : IMediaBrowserPresentation
{
    private IApplicationMode Mode => features.OfType<MediaBrowserFeature>().Single();

    public void Register() => modes.Register(Mode);

    public void Unregister() => modes.Unregister(Mode.Id);

    public void Show()
    {
        mainWindow.Show();
        modes.Activate(Mode.Id);
    }
}

/// <summary>
/// Registers the WPF pieces the generic Media Browser view models resolve and the open command (found by ServicesConfigurator).
/// </summary>
internal sealed class MediaBrowserServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingleton<MediaBrowserUiServices<ImageSource, Brush>, WpfMediaBrowserUiServices>();
        services.AddSingleton<IAudioComponentUtilitiesResolver<ImageSource>, WpfAudioComponentUtilitiesResolver>();
        // The "Open Media Browser" command (hotkey Ctrl+Alt+Shift+F): CommandsFeature registers it, the registry's
        // handler lookup finds its handler by type.
        services.AddSingleton<IMediaBrowserPresentation, WindowsMediaBrowserPresentation>();
        services.AddSingleton<ValsaNia.Contracts.Features.Commands.ICommand, OpenMediaBrowserCommand>();
        services.AddSingleton<ICommandHandler<OpenMediaBrowserCommand>, OpenMediaBrowserCommandHandler>();
    }
}
