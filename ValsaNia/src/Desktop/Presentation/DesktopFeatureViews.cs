/*
 * Builds the desktop navigation strip from the feature view registry and keeps it in step with the
 * navigation journal. Refresh makes one radio button for each registered view that is not flagged
 * for the tools menu, gathers the flagged views into the tools menu, and runs again whenever the
 * registry changes. Button clicks, registry activation requests and secondary-mode requests all
 * end in a navigation to a feature location. The journal's Navigated event drives UpdateSelection,
 * which syncs the checked buttons and the tools header. GetContent creates each feature's control
 * on first use, caches it by id and passes it any payload that ActivateMode queued.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Interactivity;
using ValsaNia.Mac.Controls.Navigation;
using ValsaNia.Presentation.Navigation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Presentation;
using ValsaNia.Mac.Controls.General;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Features.Settings;

namespace ValsaNia.Desktop.Presentation;

internal sealed class DesktopFeatureViews : IDisposable
{
    private readonly IFeatureViewRegistry<Control> _registry;
    private readonly NavigationJournal _navigation;
    private readonly Panel _buttons;
    private readonly DesktopSecondaryModeActivationService? _activation;
    /// <summary>
    /// Payloads queued by ActivateMode, keyed by feature id, and removed by GetContent when it
    /// delivers them.
    /// </summary>
    private readonly Dictionary<string, object?> _payloads = new();
    /// <summary>
    /// Cached controls by feature id; Refresh disposes and drops the entry for any view that leaves
    /// the registry.
    /// </summary>
    private readonly Dictionary<string, Control> _content = new();
    /// <summary>
    /// Rebuilt on every Refresh so that UpdateSelection only touches buttons that are currently
    /// shown.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _navigationButtons = new();
    private IFeatureView<Control>[] _tools = [];
    internal ApplicationMenuDropdown ToolsMenu { get; } = new();

    public DesktopFeatureViews(IFeatureViewRegistry<Control> registry, NavigationJournal navigation,
        Panel buttons, DesktopSecondaryModeActivationService? activation = null)
    {
        _registry = registry;
        _navigation = navigation;
        _buttons = buttons;
        _activation = activation;
        // With exactly one tool the menu acts as a plain button for it; with several, the dropdown
        // built in Refresh handles the choice instead.
        ToolsMenu.Click += (_, _) =>
        {
            if (_tools.Length == 1) Activate(_tools[0].Id);
        };
        if (_activation is not null) _activation.ActivationRequested += ActivateMode;
        registry.Changed += Refresh;
        registry.ActivationRequested += Activate;
        navigation.Navigated += UpdateSelection;
        // Runs once here so the buttons and selection match the current location before any event
        // arrives.
        Refresh();
    }

    public Control? GetContent(string id)
    {
        var view = _registry.Views.FirstOrDefault(view => view.Id == id);
        if (view is null) return null;
        // The view is created only on the first request, and later calls return the same control.
        if (!_content.TryGetValue(id, out var content)) _content[id] = content = view.CreateView();
        // Removing the payload means it is delivered only once; payload is null when nothing was
        // queued.
        _payloads.Remove(id, out var payload);
        // OnActivated runs on every GetContent call, not only when the control is first created.
        if (content is ISecondaryModeContentInitializer secondary) secondary.OnActivated(payload);
        return content;
    }

    private void ActivateMode(string id, object? payload)
    {
        // This id never goes through the registry; it maps to the Audio location and ignores the
        // payload.
        if (id == "audio-control") { _navigation.Navigate(NavigationLocation.Audio); return; }
        // Ids the registry doesn't know are dropped before any payload is stored.
        if (!_registry.Views.Any(view => view.Id == id)) return;
        if (payload is not null) _payloads[id] = payload;
        // When the feature is already showing, GetContent is called directly so the existing
        // control receives the payload without a navigation.
        if (_navigation.Current.FeatureId == id) GetContent(id);
        else Activate(id);
    }

    private void Activate(string id) => _navigation.Navigate(NavigationLocation.Feature(id));

    private void Refresh()
    {
        // Ordinal set of current ids, used both to prune the cache and to check whether the
        // current location still exists.
        var ids = _registry.Views.Select(view => view.Id).ToHashSet(StringComparer.Ordinal);
        // The keys are copied to an array first, so entries can be removed while the loop runs.
        foreach (var id in _content.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            (_content[id] as IDisposable)?.Dispose();
            _content.Remove(id);
        }
        // Clearing the panel also removes ToolsMenu, which is added back below only when there are
        // tools.
        _buttons.Children.Clear();
        _navigationButtons.Clear();
        foreach (var view in _registry.Views.Where(view => !view.ShowInToolsMenu).OrderBy(view => view.Order))
        {
            Control icon;
            // IconUri wins when present; IconPathData is used only when there is no URI.
            if (view.IconUri is not null)
            {
                icon = new ThemedIcon { IconUri = view.IconUri, IconColorType = IconColorType.White, DecodePixelWidth = 128,
                    Width = 20, Height = 20, Margin = new Thickness(0, -2, 0, -2) };
            }
            else
            {
                icon = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(view.IconPathData) };
            }
            var button = new RadioButton { GroupName = "ApplicationMenu",
                Content = new StackPanel { Spacing = 4, Children =
                {
                    icon,
                    new TextBlock { Text = view.DisplayName, FontSize = 12 }
                } } };
            button.Classes.Add("navigation");
            AutomationProperties.SetName(button, view.DisplayName);
            // The lambda captures this view, so each button navigates to its own id.
            button.Click += (_, _) => Activate(view.Id);
            _navigationButtons[view.Id] = button;
            _buttons.Children.Add(button);
        }
        _tools = _registry.Views.Where(view => view.ShowInToolsMenu).OrderBy(view => view.Order).ToArray();
        // A dropdown is set only for two or more tools; with one tool it is null and the
        // constructor's click handler activates that tool.
        ToolsMenu.SetDropdown(_tools.Length > 1 ? new ToolsDropdownContent(
            _tools.Select(view => new ToolMenuItem(view.DisplayName, view.IconPathData,
                new RelayCommand(_ =>
                {
                    ToolsMenu.CloseDropdown();
                    // Items keep the view from an earlier Refresh, so the registry is checked
                    // again at click time.
                    if (_registry.Views.Any(current => current.Id == view.Id)) Activate(view.Id);
                }), view.IconUri))) : null);
        if (_tools.Length != 0) _buttons.Children.Add(ToolsMenu);
        var featureId = _navigation.Current.FeatureId;
        // If the current feature is no longer registered, navigation falls back to the Audio
        // location.
        if (featureId is not null && !ids.Contains(featureId))
            _navigation.Navigate(NavigationLocation.Audio);
        // Called directly because the newly built buttons start unchecked.
        UpdateSelection(_navigation.Current);
    }

    private void UpdateSelection(NavigationLocation location)
    {
        // Only the button whose id equals the location's FeatureId ends up checked; all the others
        // are cleared.
        foreach (var (id, button) in _navigationButtons) button.IsChecked = location.FeatureId == id;
        ToolsMenu.CloseDropdown();
        var match = _tools.FirstOrDefault(view => view.Id == location.FeatureId);
        var active = match
            ?? (_tools.Length == 1 ? _tools[0] : null);
        ToolsMenu.SetHeader(active?.DisplayName ?? "Tools", active?.IconPathData
            ?? "M2,6 L2,14 L14,14 L14,6 Z M5,6 L5,4 C5,2.5 6.5,1.5 8,1.5 C9.5,1.5 11,2.5 11,4 L11,6 M2,9 L14,9",
            _tools.Length > 1, active?.IconUri);
        // Checked only on a real match, so a single tool shown in the header does not look
        // selected.
        ToolsMenu.IsChecked = match is not null;
    }

    public void Dispose()
    {
        // Unsubscribing stops the registry, journal and activation service from calling back into
        // this disposed instance.
        _registry.Changed -= Refresh;
        _registry.ActivationRequested -= Activate;
        _navigation.Navigated -= UpdateSelection;
        if (_activation is not null) _activation.ActivationRequested -= ActivateMode;
        ToolsMenu.CloseDropdown();
        foreach (var content in _content.Values) (content as IDisposable)?.Dispose();
        _content.Clear();
        _buttons.Children.Clear();
    }
}
