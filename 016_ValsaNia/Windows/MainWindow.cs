using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.ApplicationFeatures.Services;

namespace ValsaNia;

/// <summary>
/// The Windows program's main window: one tab per application mode (the features' modes and the secondary modes
/// added through the MainWindowStub), the content of the active mode, and the footer components.
/// </summary>
public class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly IApplicationModeRegistry _modes;
    private readonly IMainWindowStub _stub;
    private readonly TabControl _tabs = new();
    private readonly Dictionary<string, UIElement> _contents = [];

    public MainWindow(IServiceProvider services)
    {
        _services = services;
        _modes = services.GetRequiredService<IApplicationModeRegistry>();
        _stub = services.GetRequiredService<IMainWindowStub>();
        Title = "HiFi Control";
        Width = 480;
        Height = 760;

        var footerPanel = new StackPanel();
        ((MainWindowStub)_stub).FooterComponents.CollectionChanged += (_, _) => FillFooter(footerPanel);

        var root = new DockPanel();
        DockPanel.SetDock(footerPanel, Dock.Bottom);
        root.Children.Add(footerPanel);
        root.Children.Add(_tabs);
        Content = root;

        _tabs.SelectionChanged += (_, e) =>
        {
            if (e.Source == _tabs && _tabs.SelectedItem is TabItem { Tag: IApplicationMode mode } && _modes.ActiveMode != mode)
                _modes.Activate(mode);
        };
        _modes.ModesChanged += (_, _) => Dispatcher.Invoke(FillTabs);
        _stub.SecondaryModesChanged += (_, _) => Dispatcher.Invoke(SyncSecondaryModes);
        _modes.ActiveModeChanged += (_, e) => Dispatcher.Invoke(() => ShowMode(e.NewMode, e.Payload));
        SyncSecondaryModes();
        FillTabs();
        FillFooter(footerPanel);
        ShowMode(_modes.ActiveMode ?? _modes.Modes.FirstOrDefault(), null);
    }

    public void ShowSettingsPane(string requestOpenTab, string? contextId = null) =>
        _modes.Activate("settings", new SettingsActivationPayload(requestOpenTab, contextId));

    /// <summary>
    /// The secondary modes added through the MainWindowStub become modes of the registry (entitled ones only).
    /// </summary>
    private void SyncSecondaryModes()
    {
        var secondary = _stub.GetSecondaryModes().Where(m => m.IsEntitled).ToList();
        foreach (var mode in secondary.Where(m => _modes.Modes.All(x => x.Id != m.Id)))
            _modes.Register(new SecondaryModeAdapter(mode));
        foreach (var gone in _modes.Modes.OfType<SecondaryModeAdapter>().Where(a => secondary.All(m => m.Id != a.Id)).ToList())
            _modes.Unregister(gone.Id);
    }

    private void FillTabs()
    {
        var modes = _modes.Modes.OrderBy(m => m.Order).ToList();
        _tabs.Items.Clear();
        foreach (var mode in modes)
            _tabs.Items.Add(new TabItem { Header = mode.DisplayName, Tag = mode });
        ShowMode(_modes.ActiveMode ?? modes.FirstOrDefault(), null);
    }

    private void ShowMode(IApplicationMode? mode, object? payload)
    {
        if (mode is null)
            return;

        var tab = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => ((IApplicationMode)t.Tag).Id == mode.Id);
        if (tab is null)
            return;

        if (!_contents.TryGetValue(mode.Id, out var content))
            _contents[mode.Id] = content = mode.CreateContent(_services);

        tab.Content = content;
        _tabs.SelectedItem = tab;
        (content as IModeContentInitializer)?.OnActivated(payload);
    }

    private void FillFooter(Panel footerPanel)
    {
        footerPanel.Children.Clear();
        foreach (var entry in ((MainWindowStub)_stub).FooterComponents)
            footerPanel.Children.Add(entry.Control);
    }
}
