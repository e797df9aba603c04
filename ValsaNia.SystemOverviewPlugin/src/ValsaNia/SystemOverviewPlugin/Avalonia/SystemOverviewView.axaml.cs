/*
 * Hosts a topology canvas, an inspector and modal dialog editors over a shared
 * SystemOverviewViewModel, and wires canvas and model events to layout, zoom-button and dialog
 * updates. The model's panel view models drive the UI: whenever a panel's IsOpen changes,
 * DialogChanged picks the matching editor for the single overlay. The toolbar adds pan, zoom and
 * fit actions, plus sharing the rendered canvas as a PNG through the clipboard, a file or a social
 * platform link. Dispose unsubscribes those handlers and releases the editors, canvas and model,
 * in that order.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Mac.Controls;
using ValsaNia.Presentation;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Sharing;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace ValsaNia.SystemOverviewPlugin.Avalonia;

public partial class SystemOverviewView : UserControl, IDisposable
{
    private readonly SystemOverviewViewModel<Control> _model;
    private readonly TopologyCanvas _canvas;
    private readonly IExternalUrlService _links;
    private readonly IUsageTelemetry _telemetry;
    private readonly OverviewEditors _editors;
    private readonly INotifyPropertyChanged[] _dialogModels;
    /// <summary>
    /// Makes sure the one-time fit to content is queued only on the first attach to the visual
    /// tree.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set once by Dispose; posted callbacks check it so they don't touch a canvas that has already
    /// been disposed.
    /// </summary>
    private bool _disposed;

    public SystemOverviewView(IServiceProvider services)
    {
        InitializeComponent();
        _links = services.GetRequiredService<IExternalUrlService>();
        _telemetry = services.GetRequiredService<IUsageTelemetry>();
        // The callback lets the model set the DataContext of controls it creates to the model they
        // belong to.
        _model = SystemOverviewViewModel<Control>.Create(services, (control, model) => control.DataContext = model);
        DataContext = _model;
        _canvas = new TopologyCanvas(_model);
        CanvasHost.Content = _canvas;
        _editors = new OverviewEditors(_model, _canvas);
        InspectorHost.Content = _editors.Inspector();
        _canvas.EditRequested += EditNode;
        _canvas.SelectionChanged += UpdateInspector;
        _canvas.ViewportChanged += UpdateZoom;
        _model.RequestZoomToFit += FitRequested;
        _model.ManualNodeAdded += NodeAdded;
        _model.SelectionPanel.PropertyChanged += SelectionChanged;
        // The array is kept so DialogChanged can check whether any panel is still open and Dispose
        // can unsubscribe the same set.
        _dialogModels = [_model.AddNodePanel, _model.AddRoomPanel, _model.AutoDetectPanel, _model.EditNodePanel, _model.WelcomePanel];
        foreach (var panel in _dialogModels) panel.PropertyChanged += DialogChanged;
        foreach (var type in Enum.GetValues<ConnectionType>())
        {
            var line = new Border { Width = 24, Height = 3, VerticalAlignment = VerticalAlignment.Center };
            // Network uses the key "ConnNetBrush" and every other type uses "Conn" + name +
            // "Brush". A dynamic resource picks up brush changes without rebuilding the legend.
            line.Bind(Border.BackgroundProperty, new DynamicResourceExtension(type == ConnectionType.Network ? "ConnNetBrush" : $"Conn{type}Brush"));
            LegendItems.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    line,
                    new TextBlock { Text = type.GetDisplayName(), FontSize = 11 }
                }
            });
        }
        AttachedToVisualTree += OnAttached;
        KeyDown += OnViewKeyDown;
        SizeChanged += (_, _) =>
        {
            // Keeps a 24-pixel margin on each side and a floor of 180. For example, a 600×900 view
            // gives MaxWidth 552 and MaxHeight min(650, 852) = 650, while a height of 200 gives
            // max(180, 152) = 180.
            DialogFrame.MaxWidth = Math.Max(180, Bounds.Width - 48);
            DialogFrame.MaxHeight = Math.Max(180, Math.Min(650, Bounds.Height - 48));
        };
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Runs on every attach, while the fit below runs only on the first one.
        _model.OnActivated();
        if (!_initialized)
        {
            _initialized = true;
            // Posted at Loaded priority so the fit runs after pending layout work instead of
            // during the constructor-time attach.
            Dispatcher.UIThread.Post(() => { if (!_disposed) _canvas.Fit(); }, DispatcherPriority.Loaded);
        }
        UpdateInspector();
    }

    private void EditNode(DeviceNodeViewModel node) => _model.EditNodePanel.Open(node);
    private void NodeAdded(object? sender, DeviceNodeViewModel node) => _canvas.CenterNewNode(node);
    /// <summary>
    /// Deferred through the dispatcher, and skipped if the view is disposed before the callback
    /// runs.
    /// </summary>
    private void FitRequested(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() => { if (!_disposed) _canvas.Fit(); });
    /// <summary>
    /// Only HasSelection changes affect the layout; other selection properties are ignored here.
    /// </summary>
    private void SelectionChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == "HasSelection") UpdateInspector(); }
    private void UpdateInspector()
    {
        var selected = _model.SelectionPanel.HasSelection;
        // With no selection, columns 1 and 2 collapse to zero width. With a selection they become
        // 5 and 260.
        ContentGrid.ColumnDefinitions[1].Width = new GridLength(selected ? 5 : 0);
        ContentGrid.ColumnDefinitions[2].Width = new GridLength(selected ? 260 : 0);
    }
    private void UpdateZoom()
    {
        // The buttons turn off once ZoomLevel is within 0.0001 of 0.4 or 2.5.
        ZoomOutButton.IsEnabled = _model.ZoomLevel > 0.4001;
        ZoomInButton.IsEnabled = _model.ZoomLevel < 2.4999;
    }

    private void DialogChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every panel type is matched on this same "IsOpen" property name, taken from
        // AddNodeViewModel.
        if (e.PropertyName != nameof(AddNodeViewModel.IsOpen)) return;
        Control? dialog = sender switch
        {
            AddNodeViewModel { IsOpen: true } => _editors.AddNode(),
            AddRoomViewModel { IsOpen: true } => _editors.AddRoom(),
            AutoDetectViewModel { IsOpen: true } => _editors.AutoDetect(),
            EditNodeViewModel { IsOpen: true } => _editors.EditNode(),
            WelcomeViewModel { IsOpen: true } => _editors.Welcome(),
            _ => null
        };
        // If one panel closes while another is still open, the overlay is left as it is. This
        // stops a late close notification from hiding a dialog that has just opened.
        if (dialog is null && _dialogModels.Any(model => model is AddNodeViewModel { IsOpen: true }
            || model is AddRoomViewModel { IsOpen: true } || model is AutoDetectViewModel { IsOpen: true }
            || model is EditNodeViewModel { IsOpen: true } || model is WelcomeViewModel { IsOpen: true })) return;
        DialogHost.Content = dialog;
        DialogOverlay.IsVisible = dialog is not null;
        Workspace.IsEnabled = dialog is null;
        // The dialog gets focus through a post, after the overlay has become visible and the
        // workspace has been disabled.
        if (dialog is null) _canvas.Focus();
        else Dispatcher.UIThread.Post(() => dialog.Focus());
    }

    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is handled only while the overlay is shown. It cancels every open panel, and the
        // welcome panel is dismissed instead of cancelled.
        if (e.Key != Key.Escape || !DialogOverlay.IsVisible) return;
        if (_model.AutoDetectPanel.IsOpen) _model.AutoDetectPanel.CancelCommand.Execute(null);
        if (_model.EditNodePanel.IsOpen) _model.EditNodePanel.CancelCommand.Execute(null);
        if (_model.AddNodePanel.IsOpen) _model.AddNodePanel.CancelCommand.Execute(null);
        if (_model.AddRoomPanel.IsOpen) _model.AddRoomPanel.CancelCommand.Execute(null);
        if (_model.WelcomePanel.IsOpen) _model.WelcomePanel.DismissCommand.Execute(null);
        // Marked handled so the key does not reach other handlers.
        e.Handled = true;
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        // A new menu is built and attached on each click, so its items always call the current
        // commands.
        var menu = new ContextMenu();
        Menu(menu, "Component...", () => _model.OpenAddNodeDialogCommand.Execute(null));
        Menu(menu, "Room...", () => _model.OpenAddRoomDialogCommand.Execute(null));
        Menu(menu, "Auto-detect...", () => _model.OpenAutoDetectCommand.Execute(null));
        AddButton.ContextMenu = menu;
        menu.Open(AddButton);
    }

    private void OnNavigationClick(object? sender, RoutedEventArgs e)
    {
        // The tag comes from the button markup. A missing or unknown tag does nothing.
        switch ((sender as Button)?.Tag as string)
        {
            case "left": _canvas.Pan(80, 0); break;
            case "right": _canvas.Pan(-80, 0); break;
            case "up": _canvas.Pan(0, 80); break;
            case "down": _canvas.Pan(0, -80); break;
            case "in": _canvas.Zoom(1.12); break;
            // 1/1.12 ≈ 0.893, so one zoom in followed by one zoom out returns to the same scale.
            case "out": _canvas.Zoom(1 / 1.12); break;
            case "fit": _canvas.Fit(); break;
        }
    }

    private void OnShareClick(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // These calls are fire-and-forget. ShareAsync catches its own exceptions and reports them
        // in StatusText.
        Menu(menu, "Copy image", () => _ = ShareAsync(false));
        Menu(menu, "Save image...", () => _ = ShareAsync(true));
        foreach (var platform in Enum.GetValues<SocialMediaPlatform>())
            Menu(menu, $"Share to {platform}...", () => _ = ShareAsync(false, platform));
        ShareButton.ContextMenu = menu;
        menu.Open(ShareButton);
    }

    private static void Menu(ContextMenu menu, string label, Action action)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private async Task ShareAsync(bool save, SocialMediaPlatform? platform = null)
    {
        // Telemetry label: the platform name, otherwise "file" or "clipboard".
        var destination = platform?.ToString() ?? (save ? "file" : "clipboard");
        try
        {
            var top = TopLevel.GetTopLevel(this) ?? throw new InvalidOperationException("The overview window is unavailable.");
            IStorageFile? file = null;
            if (save)
            {
                file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save System Overview", SuggestedFileName = $"HiFi-Control-System-Overview-{DateTime.Now:yyyy-MM-dd-HHmm}.png",
                    DefaultExtension = "png", FileTypeChoices = [new FilePickerFileType("PNG image") { Patterns = ["*.png"] }]
                });
                // A cancelled picker returns quietly, with no status text or telemetry.
                if (file is null) return;
            }
            // Rendered only after a file has been chosen; `using` disposes the bitmap on every
            // path.
            using var image = OverviewImageExport.Render(_canvas);
            if (file is not null)
            {
                await using var stream = await file.OpenWriteAsync();
                image.Save(stream, PngBitmapEncoderOptions.Default);
                file.Dispose();
            }
            else await (top.Clipboard ?? throw new InvalidOperationException("The clipboard is unavailable.")).SetBitmapAsync(image);
            // A platform share copies the image to the clipboard above and then opens that
            // platform's share link, so the status asks the user to paste it.
            if (platform is { } target) _links.OpenUrl(SocialMediaShareLinks.Create(target));
            StatusText.Text = save ? "Image saved" : platform is null ? "Image copied" : "Image copied — paste it into your post.";
            _telemetry.Track("system-overview", "shared", destination, null, "succeeded");
        }
        catch (Exception ex)
        {
            // This also covers a missing top level or clipboard, which are raised as exceptions
            // above.
            StatusText.Text = "Could not share the overview: " + ex.Message;
            _telemetry.Track("system-overview", "shared", destination, null, "failed");
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The flag also stops already-posted Fit callbacks.
        if (_disposed) return;
        _disposed = true;
        AttachedToVisualTree -= OnAttached;
        _canvas.EditRequested -= EditNode;
        _canvas.SelectionChanged -= UpdateInspector;
        _canvas.ViewportChanged -= UpdateZoom;
        _model.RequestZoomToFit -= FitRequested;
        _model.ManualNodeAdded -= NodeAdded;
        _model.SelectionPanel.PropertyChanged -= SelectionChanged;
        foreach (var panel in _dialogModels) panel.PropertyChanged -= DialogChanged;
        // Handlers are removed first, so the editors, canvas and model can't call back into this
        // view while they are being disposed.
        _editors.Dispose();
        _canvas.Dispose();
        _model.Dispose();
    }
}
