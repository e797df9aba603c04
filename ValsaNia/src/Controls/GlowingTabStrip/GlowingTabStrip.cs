/*
 * Builds a row of tabs from a list of modes plus optional prebuilt dropdown tabs, keeps their
 * selection in sync with one selected mode, and reports each change of that mode as a bubbling
 * routed event. BuildTabs runs when Modes, ExtraItems or the template changes, and it needs the
 * template's host panel, so no tabs appear before the template is applied. Clicks and the left and
 * right arrow keys write SelectedMode, and its change callback repaints the selection and raises
 * ModeChanged. While the strip is loaded, it listens to the theme service and copies four theme
 * color resources onto every tab at each theme switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.ApplicationFeatures.Modes;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Controls.GlowingTabStrip;

/// <summary>
/// A pill-style tab strip that renders one tab per <see cref="IApplicationMode"/>
/// supplied via <see cref="Modes"/>, plus optional <see cref="GlowingDropdownTabItem"/>
/// entries supplied via <see cref="ExtraItems"/>. The strip exposes the currently
/// active mode through <see cref="SelectedMode"/> (two-way bound) and raises
/// <see cref="ModeChanged"/> whenever the user clicks a different tab.
/// </summary>
[TemplatePart(Name = TabsHostName, Type = typeof(StackPanel))]
internal class GlowingTabStrip : Control
{
    /// <summary>
    /// The template must give its StackPanel this name. If the panel is missing or is another type,
    /// BuildTabs returns early and no tabs are shown.
    /// </summary>
    private const string TabsHostName = "PART_TabsHost";

    /// <summary>
    /// These keys are looked up from the strip's resource scope each time tab colors are applied.
    /// Each must resolve to a Color, because the lookup result is cast directly.
    /// </summary>
    internal const string InactiveColorResourceKey = "GlowTabStrip.InactiveColor";
    internal const string HoverColorResourceKey = "GlowTabStrip.HoverColor";
    internal const string ActiveTextColorResourceKey = "GlowTabStrip.ActiveTextColor";
    internal const string AccentColorResourceKey = "GlowTabStrip.AccentColor";

    private static readonly IReadOnlyList<string> s_themeColorResourceKeys = new[]
    {
        InactiveColorResourceKey,
        HoverColorResourceKey,
        ActiveTextColorResourceKey,
        AccentColorResourceKey
    };

    static GlowingTabStrip()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlowingTabStrip),
            new FrameworkPropertyMetadata(typeof(GlowingTabStrip)));
        // The strip itself never takes focus. Focus stays on the individual tabs, and arrow-key
        // navigation moves it between them.
        FocusableProperty.OverrideMetadata(typeof(GlowingTabStrip),
            new FrameworkPropertyMetadata(false));
    }

    internal static IReadOnlyList<string> ThemeColorResourceKeys => s_themeColorResourceKeys;

    public static readonly DependencyProperty ModesProperty =
        DependencyProperty.Register(nameof(Modes), typeof(IReadOnlyList<IApplicationMode>),
            typeof(GlowingTabStrip),
            new PropertyMetadata(default(IReadOnlyList<IApplicationMode>), OnModesChanged));

    /// <summary>
    /// Binds two-way by default, so tab clicks and arrow-key moves flow back to a bound source
    /// without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty SelectedModeProperty =
        DependencyProperty.Register(nameof(SelectedMode), typeof(IApplicationMode),
            typeof(GlowingTabStrip),
            new FrameworkPropertyMetadata(default(IApplicationMode),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedModeChanged));

    public static readonly DependencyProperty GlowColorProperty =
        DependencyProperty.Register(nameof(GlowColor), typeof(Color), typeof(GlowingTabStrip),
            new PropertyMetadata(Color.FromRgb(200, 133, 10), OnGlowColorChanged));

    /// <summary>
    /// CoerceGlowIntensity clamps the value to the range 0 to 1 before the change callback pushes
    /// it to the tabs.
    /// </summary>
    public static readonly DependencyProperty GlowIntensityProperty =
        DependencyProperty.Register(nameof(GlowIntensity), typeof(double), typeof(GlowingTabStrip),
            new PropertyMetadata(0.7, OnGlowIntensityChanged, CoerceGlowIntensity));

    public static readonly DependencyProperty ExtraItemsProperty =
        DependencyProperty.Register(nameof(ExtraItems), typeof(IReadOnlyList<GlowingDropdownTabItem>),
            typeof(GlowingTabStrip),
            new PropertyMetadata(default(IReadOnlyList<GlowingDropdownTabItem>), OnExtraItemsChanged));

    /// <summary>
    /// Bubbles, so any ancestor can handle mode changes without a reference to the strip.
    /// </summary>
    public static readonly RoutedEvent ModeChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(ModeChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<IApplicationMode>), typeof(GlowingTabStrip));

    private StackPanel? _tabsHost;
    private IThemeService? _themeService;
    /// <summary>
    /// Holds the tabs currently hosted, in display order. BuildTabs rebuilds it, and selection,
    /// theme, glow and keyboard handling all walk it.
    /// </summary>
    private readonly List<GlowingTabItem> _items = new();

    public GlowingTabStrip()
    {
        AutomationProperties.SetAutomationId(this, "ModeSelector");
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires each time the strip joins a loaded tree, so this guard stops a second
        // ThemeChanged subscription while one is still live.
        if (_themeService is not null) return;
        // Without the application's App instance there is no service container, so no theme
        // tracking is set up.
        if (System.Windows.Application.Current is not App app) return;

        try
        {
            _themeService = app.Services.Value.GetService<IThemeService>();
            if (_themeService is not null)
            {
                _themeService.ThemeChanged += OnThemeChanged;
            }
        }
        catch
        {
            // Ignore service resolution failures in design-time/test contexts.
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing means the theme service's event no longer holds the strip, and clearing
        // the field lets the next Loaded subscribe again.
        if (_themeService is not null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
            _themeService = null;
        }
    }

    private void OnThemeChanged(object? sender, ThemeMode e)
    {
        // Invoke runs the update on the strip's UI thread and blocks the raising thread until it
        // finishes. FindResource and the tabs' dependency properties can only be used on that
        // thread.
        Dispatcher.Invoke(() =>
        {
            foreach (var item in _items)
            {
                ApplyCurrentThemeColors(item);
                item.RefreshThemeResources();
            }
        });
    }

    /// <summary>
    /// Pulls the current theme's color resources from the strip's resource scope
    /// and writes them onto the supplied item. This is the only place the aliased
    /// theme keys (<see cref="InactiveColorResourceKey"/>, etc.) get translated into the
    /// item's typed dependency properties (<c>Color</c>), so the rest of the
    /// item's internals can keep using typed bindings.
    /// </summary>
    private void ApplyCurrentThemeColors(GlowingTabItem item)
    {
        // FindResource throws when a key cannot be found from this element upward, and the cast
        // throws when the resource is not a Color. All four keys must therefore hold a Color in
        // scope.
        item.InactiveColor = (Color)FindResource(InactiveColorResourceKey);
        item.HoverColor = (Color)FindResource(HoverColorResourceKey);
        item.ActiveTextColor = (Color)FindResource(ActiveTextColorResourceKey);
        // The accent resource overwrites GlowColor, so a color set through the strip's GlowColor
        // property lasts on a tab only until the next rebuild or theme switch.
        item.GlowColor = (Color)FindResource(AccentColorResourceKey);
    }

    public IReadOnlyList<IApplicationMode>? Modes
    {
        get => (IReadOnlyList<IApplicationMode>?)GetValue(ModesProperty);
        set => SetValue(ModesProperty, value);
    }

    public IApplicationMode? SelectedMode
    {
        get => (IApplicationMode?)GetValue(SelectedModeProperty);
        set => SetValue(SelectedModeProperty, value);
    }

    public Color GlowColor
    {
        get => (Color)GetValue(GlowColorProperty);
        set => SetValue(GlowColorProperty, value);
    }

    public double GlowIntensity
    {
        get => (double)GetValue(GlowIntensityProperty);
        set => SetValue(GlowIntensityProperty, value);
    }

    public IReadOnlyList<GlowingDropdownTabItem>? ExtraItems
    {
        get => (IReadOnlyList<GlowingDropdownTabItem>?)GetValue(ExtraItemsProperty);
        set => SetValue(ExtraItemsProperty, value);
    }

    private static object CoerceGlowIntensity(DependencyObject d, object baseValue)
    {
        var value = (double)baseValue;
        // Clamps to the range 0 to 1: 1.4 becomes 1.0 and -0.2 becomes 0.0. NaN fails both
        // comparisons and passes through unchanged.
        if (value < 0.0) return 0.0;
        if (value > 1.0) return 1.0;
        return value;
    }

    private static void OnExtraItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (GlowingTabStrip)d;
        // Extra items change which modes are hidden behind dropdowns, so the whole row is rebuilt
        // and the selection recomputed.
        strip.BuildTabs();
        strip.UpdateSelection();
    }

    /// <summary>Raised after the user selects a different mode.</summary>
    public event RoutedPropertyChangedEventHandler<IApplicationMode> ModeChanged
    {
        add => AddHandler(ModeChangedEvent, value);
        remove => RemoveHandler(ModeChangedEvent, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // This is null when the template has no StackPanel of this name, and BuildTabs then does
        // nothing.
        _tabsHost = GetTemplateChild(TabsHostName) as StackPanel;
        // BuildTabs skipped any Modes or ExtraItems set before the template existed, so the tabs
        // are built here.
        BuildTabs();
        UpdateSelection();
    }

    private static void OnModesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (GlowingTabStrip)d;
        strip.BuildTabs();
        strip.UpdateSelection();
    }

    private void BuildTabs()
    {
        if (_tabsHost is null)
        {
            return;
        }

        // The panel must be cleared first because extra items are reused instances, and an element
        // cannot be added to a panel while it is still a child of one.
        _tabsHost.Children.Clear();
        _items.Clear();

        // Build a combined list of all tab-like items, sorted by Order.
        // Regular modes are wrapped in a plain GlowingTabItem; dropdown items are
        // added directly since they already subclass GlowingTabItem.
        var allItems = new List<(int Order, GlowingTabItem Tab)>();

        // Gather dropdown/extra items first so we can skip any Mode that is a
        // SubMode of an ExtraItem — those are represented by the ExtraItem itself,
        // not as standalone tabs.
        var consumedByDropdown = new HashSet<string>(StringComparer.Ordinal);
        // For example, an extra item whose Mode has Id "a" and whose sub-modes have Ids "b" and
        // "c" hides all three modes from the regular tabs.
        if (ExtraItems is not null)
        {
            foreach (var extra in ExtraItems)
            {
                if (extra.Mode is not null)
                    consumedByDropdown.Add(extra.Mode.Id);
                if (extra.SubModes is { Count: > 0})
                {
                    foreach (var sub in extra.SubModes)
                        consumedByDropdown.Add(sub.Id);
                }
            }
        }

        // Add regular modes.
        if (Modes is not null)
        {
            foreach (var mode in Modes)
            {
                // Ids are matched with ordinal, case-sensitive comparison, so an Id that differs
                // only in case is not skipped.
                if (consumedByDropdown.Contains(mode.Id))
                    continue;

                Geometry? geometry = null;
                if (!string.IsNullOrWhiteSpace(mode.IconPathData))
                {
                    try
                    {
                        // Path data that fails to parse is tolerated. The tab is still built with
                        // no geometry, and IconSource is still passed through.
                        geometry = Geometry.Parse(mode.IconPathData);
                    }
                    catch
                    {
                        geometry = null;
                    }
                }

                var tab = new GlowingTabItem
                {
                    Mode = mode,
                    Label = mode.DisplayName,
                    IconGeometry = geometry,
                    IconSource = mode.IconSource,
                    GlowIntensity = GlowIntensity
                };
                // Colors come from resources at build time, so a tab built after a theme switch
                // already carries the new theme without waiting for ThemeChanged.
                ApplyCurrentThemeColors(tab);
                tab.Click += OnTabClicked;
                allItems.Add((mode.Order, tab));
            }
        }

        // Add extra items.
        if (ExtraItems is not null)
        {
            foreach (var extra in ExtraItems)
            {
                // Extra items are reused across rebuilds, so their glow and colors are overwritten
                // with the strip's current values each time.
                extra.GlowIntensity = GlowIntensity;
                ApplyCurrentThemeColors(extra);
                extra.Click += OnTabClicked;
                allItems.Add((extra.Order, extra));
            }
        }

        // Sort by Order and add to panel.
        allItems.Sort((a, b) => a.Order.CompareTo(b.Order));
        // The sort above is not stable, so tabs with equal Order have no guaranteed relative
        // position. An extra item with Order 1 still comes before a mode with Order 2. _items gets
        // the same order as the panel, and the arrow-key index arithmetic relies on that.
        foreach (var (_, item) in allItems)
        {
            _items.Add(item);
            _tabsHost.Children.Add(item);
        }
    }

    /// <summary>
    /// A dropdown whose ChangesMode is false and that has either no sub-modes or no Mode of its own
    /// is ignored. Any other tab with a Mode writes that Mode into SelectedMode, so a dropdown with
    /// ChangesMode false but with both sub-modes and a Mode still selects its Mode. Clicking the
    /// tab that is already selected changes nothing, because the property callback runs only when
    /// the value differs.
    /// </summary>
    private void OnTabClicked(object sender, RoutedEventArgs e)
    {
        // Dropdown items manage their own navigation. When they navigate, they
        // set SelectedMode directly and we just refresh selection.
        if (sender is GlowingDropdownTabItem { ChangesMode: false } dropdown
            && (dropdown.SubModes is not { Count: > 0 } || dropdown.Mode is null))
        {
            return;
        }

        if (sender is GlowingTabItem { Mode: { } mode })
        {
            SelectedMode = mode;
        }
    }

    /// <summary>
    /// Runs for every effective change of SelectedMode, whether it comes from a click, an arrow key
    /// or a bound source, so ModeChanged is raised for programmatic changes too. Setting an equal
    /// value again raises nothing.
    /// </summary>
    private static void OnSelectedModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (GlowingTabStrip)d;
        // The selection is repainted before the event is raised, so handlers see the tabs already
        // showing the new mode.
        strip.UpdateSelection();
        strip.RaiseEvent(new RoutedPropertyChangedEventArgs<IApplicationMode>(
            (IApplicationMode?)e.OldValue,
            (IApplicationMode?)e.NewValue,
            ModeChangedEvent));
    }

    private static void OnGlowColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (GlowingTabStrip)d;
        foreach (var item in strip._items)
        {
            item.GlowColor = (Color)e.NewValue;
        }
    }

    private static void OnGlowIntensityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (GlowingTabStrip)d;
        foreach (var item in strip._items)
        {
            // Receives the coerced value, so tabs get the clamped intensity and not the raw value
            // that was assigned.
            item.GlowIntensity = (double)e.NewValue;
        }
    }

    /// <summary>
    /// Plain tabs, and dropdowns without sub-modes, are selected only when their own Mode is the
    /// selected instance. A matching dropdown also receives the matching sub-mode through
    /// ApplySubMode, and a non-matching one is reset to its defaults.
    /// </summary>
    private void UpdateSelection()
    {
        foreach (var item in _items)
        {
            // Dropdown items contain sub-modes — select them if any sub-mode is active.
            if (item is GlowingDropdownTabItem { SubModes.Count: > 0} dropdown)
            {
                // Both sides are interface-typed, so == is a reference comparison, not Equals.
                var matchingSubMode = dropdown.SubModes.FirstOrDefault(m => m == SelectedMode);
                if (matchingSubMode is not null)
                {
                    dropdown.ApplySubMode(matchingSubMode);
                    dropdown.IsSelected = true;
                }
                else
                {
                    dropdown.ResetToDefaults();
                    dropdown.IsSelected = false;
                }
            }
            else
            {
                // A tab without a Mode is never selected, even when SelectedMode is null.
                item.IsSelected = item.Mode is not null && item.Mode == SelectedMode;
            }
        }
    }

    /// <summary>
    /// Preview runs before the focused tab sees the key, so the strip takes over Left and Right and
    /// marks them handled.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        if (_items.Count == 0)
        {
            return;
        }

        if (e.Key == Key.Left || e.Key == Key.Right)
        {
            // When no tab's Mode is the selected one, stepping starts from index 0, so Right lands
            // on the second tab.
            var currentIndex = _items.FindIndex(i => i.Mode == SelectedMode);
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            var delta = e.Key == Key.Right ? 1 : -1;
            // Wraps around. With 4 tabs, Left from index 0 gives (0 - 1 + 4) % 4 = 3, and Right
            // from index 3 gives (3 + 1 + 4) % 4 = 0. Adding Count keeps the operand non-negative
            // before the modulo.
            var nextIndex = (currentIndex + delta + _items.Count) % _items.Count;
            SelectedMode = _items[nextIndex].Mode;
            // Keyboard focus moves to the newly selected tab together with the selection.
            _items[nextIndex].Focus();
            e.Handled = true;
        }
    }
}
