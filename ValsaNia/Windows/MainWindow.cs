using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Utilities;

namespace ValsaNia;

/// <summary>
/// The Windows program's main window: one tab per application mode with the active mode's content, and the
/// footer components below (state in <see cref="MainWindowViewModel"/>).
/// </summary>
public class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly MainWindowViewModel _viewModel;
    private readonly TabControl _tabs = new();
    private readonly StackPanel _footer = new();
    private readonly Dictionary<string, UIElement> _contents = [];

    public MainWindow(IServiceProvider services)
    {
        _services = services;
        _viewModel = services.GetRequiredService<MainWindowViewModel>();
        Title = "HiFi Control";
        Width = 480;
        Height = 760;
        // The title bar follows the theme, as the dialogs' do (ThemeService updates it when the theme is switched).
        SourceInitialized += (_, _) => this.SetTitleBarDarkMode(TryFindResource("UseDarkTitleBar") is true);
        // The window and its mode tabs take the theme's background and text colours (they follow a theme switch).
        SetResourceReference(BackgroundProperty, "Brush.Background.Primary");
        SetResourceReference(ForegroundProperty, "Brush.Text.Primary");
        _tabs.SetResourceReference(BackgroundProperty, "Brush.Background.Primary");

        var root = new DockPanel();
        DockPanel.SetDock(_footer, Dock.Bottom);
        root.Children.Add(_footer);
        // The header: the issues button (opens the operation-failures window while failures are unseen) and the
        // developer tools hint (shown only in a development environment). Placed once: the issues button's view
        // model lets go of the tracker when the button is unloaded.
        var developerTools = new Controls.DeveloperToolsControl();
        var header = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        header.Children.Add(new Features.ErrorHandling.Controls.OperationFailuresControl());
        header.Children.Add(developerTools);
        _ = developerTools.Initialize();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_tabs);
        Content = root;

        var modes = _viewModel.Modes;
        _tabs.SelectionChanged += (_, e) =>
        {
            if (e.Source == _tabs && _tabs.SelectedItem is TabItem { Tag: IApplicationMode mode } && modes.ActiveMode != mode)
                modes.Activate(mode);
        };
        modes.ModesChanged += (_, _) => Dispatcher.Invoke(FillTabs);
        modes.ActiveModeChanged += (_, e) => Dispatcher.Invoke(() => ShowMode(e.NewMode, e.Payload));
        _viewModel.FooterComponents.CollectionChanged += (_, _) => Dispatcher.Invoke(FillFooter);
        FillTabs();
        FillFooter();
    }

    public void ShowSettingsPane(string requestOpenTab, string? contextId = null) =>
        _viewModel.ShowSettingsPane(requestOpenTab, contextId);

    private void FillTabs()
    {
        var modes = _viewModel.Modes.Modes.OrderBy(m => m.Order).ToList();
        _tabs.Items.Clear();
        foreach (var mode in modes)
            _tabs.Items.Add(new TabItem { Header = mode.DisplayName, Tag = mode });
        ShowMode(_viewModel.Modes.ActiveMode ?? modes.FirstOrDefault(), null);
    }

    private void ShowMode(IApplicationMode? mode, object? payload)
    {
        var tab = mode is null ? null : _tabs.Items.OfType<TabItem>().FirstOrDefault(t => ((IApplicationMode)t.Tag).Id == mode.Id);
        if (tab is null)
            return;

        if (!_contents.TryGetValue(mode!.Id, out var content))
            _contents[mode.Id] = content = mode.CreateContent(_services);

        tab.Content = content;
        _tabs.SelectedItem = tab;
        if (content is IModeContentInitializer initializer)
            initializer.OnActivated(payload);
        else if (content is ISecondaryModeContentInitializer secondary)
            secondary.OnActivated(payload!);
    }

    private void FillFooter()
    {
        _footer.Children.Clear();
        foreach (var entry in _viewModel.FooterComponents)
            _footer.Children.Add(entry.Control);
    }
}
