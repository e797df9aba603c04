/*
 * Hosts the settings screen: a sidebar of weighted tabs, a content host showing the selected tab's
 * control, and a breadcrumb trail for drill-in views inside a tab. Tabs are registered with AddTab
 * and shown by sidebar selection or OpenTab. Both paths swap the content, reset the trail to that
 * tab's crumb and hand this pane to tabs that manage breadcrumbs. Those tabs then push, append,
 * pop or relabel crumbs after the tab crumb at index 0. Back navigation walks the trail before
 * asking the host to close, and saved-state feedback is a timed fade of SavedIndicator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Controls.General;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Settings.Controls;

public partial class SettingsPane : UserControl
{
    public event EventHandler? BackRequested;

    #region Fields

    private readonly ICommandService _commandService;
    private readonly IThemeService _themeService;
    /// <summary>
    /// Maps each tab key to its content control; a repeated key replaces the earlier control.
    /// </summary>
    private readonly Dictionary<string, UserControl> _dynamicTabs = new();
    /// <summary>
    /// Kept sorted by weight and used to reach every tab's list control for theme updates and
    /// removal.
    /// </summary>
    private readonly List<WeightedListBoxItem> _listBoxItems = [];
    private readonly ObservableCollection<BreadcrumbViewModel> _breadcrumbs = new();

    private bool _isInitialized;
    private DispatcherTimer? _savedIndicatorTimer;

    #endregion

    #region Constructor

    public SettingsPane(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _commandService = serviceProvider.GetRequiredService<ICommandService>();
        _themeService = serviceProvider.GetRequiredService<IThemeService>();

        _themeService.ThemeChanged += OnThemeChanged;
        PreviewMouseDown += OnPreviewMouseDown;
        Initialize();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handling the preview (tunneling) event catches the side back button before child controls
    /// see it, and Handled stops it from going further.
    /// </summary>
    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.XButton1)
        {
            e.Handled = true;
            NavigateBack();
        }
    }

    private void OnThemeChanged(object? sender, ThemeMode theme)
    {
        // Invoke moves the icon updates onto the pane's dispatcher thread, whichever thread raises
        // ThemeChanged.
        Dispatcher.Invoke(() =>
        {
            var isDark = theme == ThemeMode.Dark;

            foreach (var listBoxItem in _listBoxItems)
                if (listBoxItem.Content is SettingsListItemControl control)
                    control.UpdateIconForTheme(isDark);
        });
    }

    // -------------------------------------------------------------------------
    // Settings back-navigation: "go up one level"
    //
    // Shared by the toolbar Back button and the XButton1 mouse gesture.
    //
    // - More than one breadcrumb => we are in a drill-in level. Click the
    //   breadcrumb one level up, which fires its navigate action and returns
    //   to the parent view.
    // - Otherwise => we are at the category root, so the host is asked to
    //   close the pane (BackRequested).
    // -------------------------------------------------------------------------
    public void NavigateBack()
    {
        if (_breadcrumbs.Count > 1)
        {
            // At least one level deep: navigate to the previous breadcrumb.
            _breadcrumbs[_breadcrumbs.Count - 2].NavigateCommand.Execute(null);
            return;
        }
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Tab Management

    public void AddTab(ImageSource iconSource, string displayName, string key, int weight, UserControl control, IconColorType iconColorType = IconColorType.White)
    {
        if (iconSource is null)
            throw new Exception("Icon source cannot be null.");

        var settingsListItemControl = new SettingsListItemControl(iconSource, displayName, key, control, iconColorType);

        // A new tab takes the current theme at once; later theme changes reach it through
        // OnThemeChanged.
        var isDark = _themeService.CurrentTheme == ThemeMode.Dark;
        settingsListItemControl.UpdateIconForTheme(isDark);

        var listBoxItem = new WeightedListBoxItem(weight)
        {
            Content = settingsListItemControl,
            Style = (Style)FindResource("NavigationItemStyle"),
            Tag = key
        };
        _listBoxItems.Add(listBoxItem);

        _dynamicTabs[key] = control;

        _listBoxItems.Sort((x, y) => x.Weight.CompareTo(y.Weight));

        // The "__separator__" item divides the sidebar into weighted main tabs above and footer
        // items below; its index bounds the insertion scan.
        var footerSeparatorIndex = -1;
        for (var i = 0; i < SettingsNavView.Items.Count; i++)
        {
            if (SettingsNavView.Items[i] is ListBoxItem { Tag: string tag } && tag == "__separator__")
            {
                footerSeparatorIndex = i;
                break;
            }
        }

        // A negative weight marks a footer tab, which is appended after everything, including the
        // separator.
        if (listBoxItem.Weight < 0)
        {
            SettingsNavView.Items.Add(listBoxItem);
            return;
        }

        // The item is inserted after the last item above the separator whose weight is less than
        // or equal to its own, so equal weights keep insertion order. For example, weights 10, 20
        // and 30 plus a new 20 give insertIndex 2, just after the existing 20.
        var insertIndex = 0;
        for (var i = 0; i < footerSeparatorIndex; i++)
        {
            if (SettingsNavView.Items[i] is WeightedListBoxItem existing && existing.Weight <= listBoxItem.Weight)
                insertIndex = i + 1;
        }
        
        SettingsNavView.Items.Insert(insertIndex, listBoxItem);
    }

    public void RemoveTab(string key)
    {
        // Only the first match is taken off the sidebar, while every match is dropped from the
        // list and the key is dropped from the dictionary.
        var itemToRemove = _listBoxItems.FirstOrDefault(x => Convert.ToString(x.Tag) == key);
        if (itemToRemove is not null)
            SettingsNavView.Items.Remove(itemToRemove);

        _listBoxItems.RemoveAll(x => Convert.ToString(x.Tag) == key);
        _dynamicTabs.Remove(key);
    }

    #endregion

    #region Navigation

    public void Initialize()
    {
        // The guard makes repeated calls, including the constructor's, wire the breadcrumb bar
        // only once.
        if (_isInitialized) return;

        _isInitialized = true;

        // Wire up breadcrumb navigation
        BreadcrumbNav.ItemsSource = _breadcrumbs;
        // Clicking a crumb runs that crumb's own navigate action.
        BreadcrumbNav.ItemClickedCommand = new RelayCommand(param =>
        {
            if (param is BreadcrumbViewModel breadcrumb)
                breadcrumb.NavigateCommand.Execute(null);
        });

        SetRootBreadcrumb();
    }

    /// <summary>
    /// An empty trail also hides the header through UpdateBreadcrumbState.
    /// </summary>
    private void SetRootBreadcrumb()
    {
        _breadcrumbs.Clear();
        UpdateBreadcrumbState();
    }

    private void SetTabBreadcrumb(string tabName, string tabId)
    {
        _breadcrumbs.Clear();

        var capturedTabId = tabId;
        _breadcrumbs.Add(new BreadcrumbViewModel(tabName, () => NavigateToTabLevel(capturedTabId)));

        UpdateBreadcrumbState();
    }

    /// <summary>
    /// Each deeper crumb is removed before its action runs, so a default action, which reads the
    /// count when it runs, sees the shortened trail. With three crumbs, removing the third leaves
    /// two, and its action pops to level 1. The tab content is then reshown with
    /// ShowSettingsCommand.
    /// </summary>
    private void NavigateToTabLevel(string tabId)
    {
        // Pop down to just the tab breadcrumb (index 0) by invoking each
        // deeper breadcrumb's navigate action from the end of the stack.
        while (_breadcrumbs.Count > 1)
        {
            var deepest = _breadcrumbs[^1];
            _breadcrumbs.RemoveAt(_breadcrumbs.Count - 1);
            deepest.NavigateCommand.Execute(null);
        }

        UpdateBreadcrumbState();

        // Navigate content back to tab landing
        _commandService.ExecuteCommand(new ShowSettingsCommand(tabId));
    }

    /// <summary>
    /// Trims the trail to the tab crumb first, so each push replaces the current sub-level instead
    /// of going deeper; with an empty trail the pushed crumb becomes index 0.
    /// </summary>
    public void PushBreadcrumb(string label, Action? navigateBackAction = null)
    {
        while (_breadcrumbs.Count > 1)
            _breadcrumbs.RemoveAt(_breadcrumbs.Count - 1);

        // The default action computes Count - 1 when it runs, not now, so it drops whatever crumb
        // is last at that moment; with three crumbs it pops to level 2.
        var backAction = navigateBackAction ?? (() => PopBreadcrumbToLevel(_breadcrumbs.Count - 1));
        _breadcrumbs.Add(new BreadcrumbViewModel(label, backAction));
        UpdateBreadcrumbState();
    }

    public void AppendBreadcrumb(string label, Action? navigateBackAction = null)
    {
        // Unlike PushBreadcrumb, this keeps the existing crumbs, so repeated calls build a deeper
        // trail.
        var backAction = navigateBackAction ?? (() => PopBreadcrumbToLevel(_breadcrumbs.Count - 1));
        _breadcrumbs.Add(new BreadcrumbViewModel(label, backAction));
        UpdateBreadcrumbState();
    }

    public void PopBreadcrumbToLevel(int level)
    {
        // The level is clamped to 1 so the tab crumb is never popped; a level at or above Count
        // removes nothing but still refreshes state.
        if (level < 1)
            level = 1;

        while (_breadcrumbs.Count > level)
            _breadcrumbs.RemoveAt(_breadcrumbs.Count - 1);

        UpdateBreadcrumbState();
    }

    public void PopBreadcrumb()
    {
        // Never removes the last remaining crumb.
        if (_breadcrumbs.Count > 1)
        {
            _breadcrumbs.RemoveAt(_breadcrumbs.Count - 1);
            UpdateBreadcrumbState();
        }
    }

    public void UpdateBreadcrumbLabel(string newLabel)
    {
        // Only a sub-level crumb can be relabelled; with one crumb or none the call does nothing.
        if (_breadcrumbs.Count > 1)
            _breadcrumbs[_breadcrumbs.Count - 1].Label = newLabel;
    }

    public void ShowSavedNotification()
    {
        // Stopping the previous timer makes a repeated save restart the two-second display instead
        // of fading early.
        _savedIndicatorTimer?.Stop();

        SavedIndicator.Visibility = Visibility.Visible;
        var fadeIn = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(200));
        SavedIndicator.BeginAnimation(OpacityProperty, fadeIn);

        // After two seconds the indicator fades out over 400 ms and is collapsed once that fade
        // completes.
        _savedIndicatorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _savedIndicatorTimer.Tick += (_, _) =>
        {
            _savedIndicatorTimer.Stop();
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            fadeOut.Completed += (_, _) => SavedIndicator.Visibility = Visibility.Collapsed;
            SavedIndicator.BeginAnimation(OpacityProperty, fadeOut);
        };
        _savedIndicatorTimer.Start();
    }

    private void UpdateBreadcrumbState()
    {
        for (var i = 0; i < _breadcrumbs.Count; i++)
        {
            // IsFirst and IsCurrent are recomputed for every crumb after each change, so styling
            // follows the ends of the trail.
            _breadcrumbs[i].IsFirst = (i == 0);
            _breadcrumbs[i].IsCurrent = (i == _breadcrumbs.Count - 1);
        }

        // The header shows only when there is a sub-level; the tab crumb alone keeps it hidden.
        BreadcrumbHeader.Visibility = _breadcrumbs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Selects each sidebar item whose tag matches tabId, shows its control and rebuilds the trail;
    /// an unknown tabId changes nothing.
    /// </summary>
    public void OpenTab(string tabId, string? contextId = null)
    {
        foreach (var item in SettingsNavView.Items.OfType<ListBoxItem>())
        {
            if (item.Content is SettingsListItemControl control && control.TabTag == tabId)
            {
                SettingsNavView.SelectedItem = item;
                ShowDynamicSection(control.Control);
                SetTabBreadcrumb(control.DisplayName.Text, tabId);

                if (control.Control is IBreadcrumbAware breadcrumbAware)
                    breadcrumbAware.SetBreadcrumbService(this);

                // Only reset sub-view to landing state when no context is provided
                if (contextId is null &&
                    control.Control is IResettableSettingsTab resettable)
                {
                    resettable.ResetToDefaultState();
                }

                if (contextId is not null &&
                    control.Control is ISettingsTabWithContext contextTab)
                {
                    // The context arrives after the control is shown and the trail is rebuilt, so
                    // any crumbs the tab adds for it sit under the tab crumb.
                    contextTab.OnContextReceived(contextId);
                }
            }
        }
    }

    #endregion

    #region UI Event Handlers

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The Back button shares the exact same back action as the
        // XButton1 mouse gesture (OnPreviewMouseDown) via NavigateBack().
        NavigateBack();
    }

    /// <summary>
    /// A cleared selection, or an item without a SettingsListItemControl, leaves the current
    /// content as it is.
    /// </summary>
    private void SettingsNavView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SettingsNavView.SelectedItem is not ListBoxItem item) return;
        if (item.Content is not SettingsListItemControl control) return;

        ShowDynamicSection(control.Control);
        SetTabBreadcrumb(control.DisplayName.Text, control.TabTag);

        if (control.Control is IBreadcrumbAware breadcrumbAware)
            breadcrumbAware.SetBreadcrumbService(this);

        // Reset sub-view to landing state when switching tabs via sidebar
        if (control.Control is IResettableSettingsTab resettable)
            resettable.ResetToDefaultState();
    }

    /// <summary>
    /// Clearing first detaches the previous control before the new one is placed in the host.
    /// </summary>
    private void ShowDynamicSection(UserControl control)
    {
        HideAllSections();
        DynamicContentHost.Content = control;
        DynamicContentHost.Visibility = Visibility.Visible;
    }

    private void HideAllSections()
    {
        DynamicContentHost.Visibility = Visibility.Collapsed;
        DynamicContentHost.Content = null;
    }

    #endregion
}
