/*
 * Builds the media browser's whole control tree in code: a sidebar with a browse/search mode
 * switch, a navigation tree and source checkboxes, a column splitter, and a content column with
 * navigation bar, grid or list content, selection bar, status row and search panel. Most controls
 * are bound to the view's DataContext by reflection path strings, so the view-model property names
 * written here must match exactly. Theme colours come from resource observables. Named controls go
 * into one NameScope that is attached to the view and completed only after every registration.
 * Item templates build their controls per item through ViewBuilders functions that share the
 * injected service provider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using ValsaNia.Mac.Controls.General;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

public partial class MediaBrowserView : UserControl, IDisposable
{
    /// <summary>
    /// Creates every child control, binds it, and attaches it to the view. Browse and search
    /// content sit in the same grid cells and are switched only by IsVisible bindings, so the view
    /// model decides which panel shows. Registrations must all happen before the final Complete
    /// call. Each control is registered under the same string as its Name so it can be found by
    /// name later.
    /// </summary>
    private static void BuildVisualTree(IServiceProvider serviceProvider, MediaBrowserView view)
    {
        var nameScope = new NameScope();

        // The root view is named and registered like the inner controls, so lookups by name can
        // also reach the view itself.
        view.Name = "BrowserRoot";
        nameScope.Register("BrowserRoot", view);
        // The returned styles are cast to IStyle, so an object of any other type throws here
        // before any control is built.
        view.Styles.Add((IStyle)XamlLoader.BuildMediaBrowserStyles(serviceProvider));

        // KeyGesture.Parse turns the text "F5" into a gesture with no modifier keys.
        var refreshKeyBinding = new KeyBinding { Gesture = KeyGesture.Parse("F5") };
        // F5 and the refresh link button both bind to RefreshContentCommand, so the two always run
        // the same command.
        // A key binding has no DataContext of its own, so the command is read through the view's.
        refreshKeyBinding.Bind(KeyBinding.CommandProperty, new ReflectionBinding("DataContext.RefreshContentCommand") { Source = view });
        view.KeyBindings.Add(refreshKeyBinding);

        // The card frame is the view's only content. Everything else hangs below its grid.
        var browserFrame = new CardFrame { Name = "BrowserFrame" };
        nameScope.Register("BrowserFrame", browserFrame);
        view.Content = browserFrame;

        var layoutGrid = new Grid();
        // The sidebar starts 280 pixels wide and the splitter cannot drag it below 160. Column 1
        // is the fixed 5-pixel splitter track, and the star column gives all remaining width to
        // the content area.
        layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280, GridUnitType.Pixel), MinWidth = 160 });
        layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Pixel) });
        layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        browserFrame.Content = layoutGrid;

        // Rows: header, mode switch, then a star row shared by the navigation tree and the sources
        // panel. Only one of those two is visible at a time.
        var sidebar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        layoutGrid.Children.Add(sidebar);

        var header = new StackPanel { Margin = new Thickness(16, 20, 16, 8), Spacing = 2 };
        sidebar.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Media Browser", FontSize = 20, FontWeight = FontWeight.SemiBold });
        var subtitle = new TextBlock { Text = "Browse your music libraries", FontSize = 12 };
        BindResource(subtitle, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        header.Children.Add(subtitle);

        // The bordered box holds the two mode radio buttons side by side as a two-segment switch.
        var modeSwitch = new Border
        {
            Margin = new Thickness(12, 8, 12, 10),
            CornerRadius = new CornerRadius(8),
            Height = 42,
            Padding = new Thickness(3),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(modeSwitch, 1);
        BindResource(modeSwitch, Border.BackgroundProperty, "SubtleSurfaceBrush");
        BindResource(modeSwitch, Border.BorderBrushProperty, "CardBorderBrush");
        sidebar.Children.Add(modeSwitch);

        var modeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        modeSwitch.Child = modeGrid;

        // Both radio buttons share one GroupName, so checking one clears the other. IsChecked is
        // bound OneWay, so the checked state comes from IsBrowsePanelVisible and is never written
        // back. The click goes through the command instead.
        var browseModeButton = new RadioButton { Name = "BrowseModeButton", GroupName = "MediaBrowserMode" };
        nameScope.Register("BrowseModeButton", browseModeButton);
        browseModeButton.Classes.Add("browserMode");
        BindPath(browseModeButton, ToggleButton.IsCheckedProperty, "IsBrowsePanelVisible", BindingMode.OneWay);
        BindPath(browseModeButton, Button.CommandProperty, "ShowBrowseModeCommand");
        AutomationProperties.SetName(browseModeButton, "Browse");
        browseModeButton.Content = CreateModeContent(browseModeButton, "M1,4 L6,4 8,6 17,6 17,16 1,16 Z M1,6 L17,6", "Browse");
        modeGrid.Children.Add(browseModeButton);

        var searchModeButton = new RadioButton { Name = "SearchModeButton", GroupName = "MediaBrowserMode" };
        nameScope.Register("SearchModeButton", searchModeButton);
        Grid.SetColumn(searchModeButton, 1);
        searchModeButton.Classes.Add("browserMode");
        BindPath(searchModeButton, ToggleButton.IsCheckedProperty, "IsSearchPanelVisible", BindingMode.OneWay);
        BindPath(searchModeButton, Button.CommandProperty, "ShowSearchCommand");
        // Besides its command, the search button also calls the view's ShowSearch handler on
        // click. The browse button has no such handler.
        searchModeButton.Click += view.ShowSearch;
        AutomationProperties.SetName(searchModeButton, "Search");
        searchModeButton.Content = CreateModeContent(searchModeButton, "M12,6 A5,5 0 1 0 2,6 A5,5 0 1 0 12,6 M11,10 L17,16", "Search");
        modeGrid.Children.Add(searchModeButton);

        // The tree lists NavTreeNodes and is visible only while the browse panel is. Selection
        // changes and context-menu requests go to handlers on the view.
        var navigationTree = new TreeView { Name = "BrowseNavTree" };
        Grid.SetRow(navigationTree, 2);
        nameScope.Register("BrowseNavTree", navigationTree);
        navigationTree.Classes.Add("browserNav");
        BindPath(navigationTree, ItemsControl.ItemsSourceProperty, "NavTreeNodes");
        BindPath(navigationTree, Visual.IsVisibleProperty, "IsBrowsePanelVisible");
        navigationTree.SelectionChanged += view.SelectNode;
        navigationTree.ContextRequested += view.TreeContextRequested;
        AutomationProperties.SetName(navigationTree, "Media sources and folders");
        // A TreeDataTemplate reads each node's Children property for its child nodes. This lets
        // the same template recurse to any depth, and a node whose Children is null or empty shows
        // as a leaf.
        navigationTree.ItemTemplate = new TreeDataTemplate
        {
            ItemsSource = new ReflectionBinding("Children"),
            Content = DeferBuild(ViewBuilders.BuildView, serviceProvider)
        };
        sidebar.Children.Add(navigationTree);

        // The sources panel fills the same sidebar row as the navigation tree but appears only in
        // search mode. It lists SessionDevices as include checkboxes.
        var sourcesPanel = new StackPanel { Margin = new Thickness(16, 8, 16, 8), Spacing = 10 };
        Grid.SetRow(sourcesPanel, 2);
        BindPath(sourcesPanel, Visual.IsVisibleProperty, "IsSearchPanelVisible");
        sidebar.Children.Add(sourcesPanel);
        var sourcesTitle = new TextBlock { Text = "Sources", FontSize = 12, FontWeight = FontWeight.SemiBold };
        BindResource(sourcesTitle, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        sourcesPanel.Children.Add(sourcesTitle);
        var sessionDevices = new ItemsControl { ItemTemplate = CreateTemplate(ViewBuilders.BuildIncludeCheckBox, serviceProvider) };
        BindPath(sessionDevices, ItemsControl.ItemsSourceProperty, "SessionDevices");
        sourcesPanel.Children.Add(sessionDevices);

        // Placed in column 1 between the sidebar and content columns, the splitter resizes those
        // two neighbours. The sidebar keeps its 160-pixel minimum.
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "SubtleSurfaceBrush");
        layoutGrid.Children.Add(splitter);

        // The Auto row holds the navigation bar, which collapses to zero height when hidden. The
        // star row holds the browse and search panels.
        var contentColumn = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(contentColumn, 2);
        layoutGrid.Children.Add(contentColumn);

        var navigationBar = new Border { Padding = new Thickness(16, 10, 16, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        BindResource(navigationBar, Border.BorderBrushProperty, "CardBorderBrush");
        BindPath(navigationBar, Visual.IsVisibleProperty, "ShowBrowseNavigationBar");
        contentColumn.Children.Add(navigationBar);

        // Columns: navigation buttons at natural width, breadcrumbs taking the rest, favorites
        // button at natural width on the right.
        var navigationGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        navigationBar.Child = navigationGrid;

        var navigationButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        navigationGrid.Children.Add(navigationButtons);

        // The back button is the only one of the four navigation buttons given a name and
        // registered, so it is the only one findable by name.
        var backButton = CreateNavigationButton(view, "GoBackCommand", "Back", "Back", "M14,1 L5,10 14,19 M5,10 L23,10");
        backButton.Name = "BackButton";
        nameScope.Register("BackButton", backButton);
        navigationButtons.Children.Add(backButton);
        // CreateNavigationButton uses Stretch.Uniform, which fits the geometry's bounds into
        // 14×14. A negative coordinate such as -4 therefore only affects proportions, not
        // placement.
        navigationButtons.Children.Add(CreateNavigationButton(view, "GoForwardCommand", "Forward", "Forward", "M5,1 L14,10 5,19 M14,10 L-4,10"));
        navigationButtons.Children.Add(CreateNavigationButton(view, "NavigateUpCommand", "Parent folder", "Up one level", "M1,10 L10,1 19,10 M10,1 L10,20"));
        navigationButtons.Children.Add(CreateNavigationButton(view, "NavigateHomeCommand", "Home", "Home", "M1,9 L10,1 19,9 M4,7 L4,19 8,19 8,12 12,12 12,19 16,19 16,7"));

        // Vertical scrolling is disabled, so a long breadcrumb trail stays on one line and scrolls
        // sideways instead of wrapping.
        var breadcrumbViewport = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(breadcrumbViewport, 1);
        navigationGrid.Children.Add(breadcrumbViewport);

        var breadcrumbs = new BreadcrumbControl { Name = "Breadcrumbs" };
        nameScope.Register("Breadcrumbs", breadcrumbs);
        BindPath(breadcrumbs, BreadcrumbControl.ItemsSourceProperty, "BreadcrumbItems");
        BindPath(breadcrumbs, BreadcrumbControl.ItemClickedCommandProperty, "NavigateBreadcrumbCommand");
        // Typing a path is allowed only while the file browser is visible. The typed text flows
        // two-way into NavigateToPath, and NavigateToPathCommand acts on it.
        BindPath(breadcrumbs, BreadcrumbControl.IsPathEditingSupportedProperty, "IsFileBrowserVisible");
        BindPath(breadcrumbs, BreadcrumbControl.EditablePathProperty, "NavigateToPath", BindingMode.TwoWay);
        BindPath(breadcrumbs, BreadcrumbControl.NavigatePathCommandProperty, "NavigateToPathCommand");
        breadcrumbViewport.Content = breadcrumbs;

        // The favorites button is disabled while HasFavorites is false, so its flyout cannot open
        // on an empty list.
        var favoritesButton = new Button { Name = "FavoritesButton" };
        nameScope.Register("FavoritesButton", favoritesButton);
        Grid.SetColumn(favoritesButton, 2);
        favoritesButton.Classes.Add("browserFavorite");
        BindPath(favoritesButton, InputElement.IsEnabledProperty, "HasFavorites");
        AutomationProperties.SetName(favoritesButton, "Favorites");
        var favoritesList = new ItemsControl { Width = 300, ItemTemplate = CreateTemplate(ViewBuilders.BuildFavoriteButtonRow, serviceProvider) };
        BindPath(favoritesList, ItemsControl.ItemsSourceProperty, "FavoriteEntries");
        // The flyout opens below the button with its right edge aligned. It shows a 300-pixel-wide
        // list of favorite rows bound to FavoriteEntries.
        favoritesButton.Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = favoritesList };
        var favoritesContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        favoritesContent.Children.Add(new TextBlock { Text = "☆", FontSize = 16 });
        favoritesContent.Children.Add(new TextBlock { Text = "Favorites", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        var dropDownArrow = new Path
        {
            Data = Geometry.Parse("M0,0 L4,4 8,0"),
            Width = 8,
            Height = 4,
            StrokeThickness = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(dropDownArrow, Path.StrokeProperty, "TextSecondaryBrush");
        favoritesContent.Children.Add(dropDownArrow);
        favoritesButton.Content = favoritesContent;
        navigationGrid.Children.Add(favoritesButton);

        // The browse panel and search panel both occupy this single cell. Their IsVisible bindings
        // decide which one is shown.
        var contentArea = new Grid();
        Grid.SetRow(contentArea, 1);
        contentColumn.Children.Add(contentArea);

        // Rows: content (star), then the selection bar and status row at natural height below it.
        var browsePanel = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        BindPath(browsePanel, Visual.IsVisibleProperty, "IsBrowsePanelVisible");
        contentArea.Children.Add(browsePanel);

        // All content states overlap in this one cell: grid, list, loading bar, empty message and
        // welcome prompt. Each one's visibility binding decides what shows, and later children
        // draw on top of earlier ones.
        var contentHost = new Grid();
        browsePanel.Children.Add(contentHost);

        // The grid and list views are two ListBoxes bound to the same CurrentContentItems and
        // SelectedContentItem. Switching between them keeps the current selection, and either one
        // fires the same view handlers.
        var contentItems = CreateContentList(view, "Media grid", CreateTemplate(ViewBuilders.BuildMediaItemRow, serviceProvider));
        contentItems.Name = "ContentItems";
        nameScope.Register("ContentItems", contentItems);
        contentItems.Classes.Add("grid");
        contentItems.Margin = new Thickness(8);
        BindPath(contentItems, Visual.IsVisibleProperty, "IsGridView");
        contentHost.Children.Add(contentItems);

        // Vertical scrolling is disabled here because the inner ListBox scrolls vertically. This
        // viewport only supplies horizontal scrolling for the wide list.
        var listViewport = new ScrollViewer
        {
            Name = "ListViewport",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(8, 0, 8, 8)
        };
        nameScope.Register("ListViewport", listViewport);
        BindPath(listViewport, Visual.IsVisibleProperty, "IsListView");
        contentHost.Children.Add(listViewport);

        var listLayout = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), MinWidth = 600 };
        // The width follows the viewport's visible width but never drops below MinWidth 600. For
        // example, a 450-pixel viewport gives a 600-pixel layout with 150 pixels to scroll
        // sideways, while a 900-pixel viewport gives 900 with no scrollbar.
        listLayout.Bind(Layoutable.WidthProperty, new ReflectionBinding("Viewport.Width") { Source = listViewport });
        listViewport.Content = listLayout;

        var columnHeader = new Border { Padding = new Thickness(12, 8, 12, 8) };
        BindResource(columnHeader, Border.BackgroundProperty, "SubtleSurfaceBrush");
        listLayout.Children.Add(columnHeader);

        // Three fixed columns of 175, 125 and 65 pixels, with Name taking the remainder. At the
        // 600-pixel minimum, subtracting 24 of padding and 3×8 of spacing leaves 552, so Name gets
        // 552 − 365 = 187 pixels.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,175,125,65"), ColumnSpacing = 8 };
        columnHeader.Child = headerGrid;
        headerGrid.Children.Add(new TextBlock { Text = "Name", FontSize = 13 });
        var secondaryHeader = new TextBlock { FontSize = 13 };
        Grid.SetColumn(secondaryHeader, 1);
        // The second and fourth header texts come from the view model, so they can change with the
        // kind of content shown. Name and Type are fixed text.
        BindPath(secondaryHeader, TextBlock.TextProperty, "ContentSecondaryColumnHeader");
        headerGrid.Children.Add(secondaryHeader);
        var typeHeader = new TextBlock { Text = "Type", FontSize = 13 };
        Grid.SetColumn(typeHeader, 2);
        headerGrid.Children.Add(typeHeader);
        var detailHeader = new TextBlock { FontSize = 13 };
        Grid.SetColumn(detailHeader, 3);
        BindPath(detailHeader, TextBlock.TextProperty, "ContentDetailColumnHeader");
        headerGrid.Children.Add(detailHeader);

        var contentListItems = CreateContentList(view, "Media list", CreateTemplate(ViewBuilders.BuildRootGrid, serviceProvider));
        contentListItems.Name = "ContentListItems";
        nameScope.Register("ContentListItems", contentListItems);
        // The list sits under the header row and fills the star row of the list layout.
        Grid.SetRow(contentListItems, 1);
        listLayout.Children.Add(contentListItems);

        // The indeterminate bar is added after both lists and aligned to the top. While
        // IsContentLoading is true it is drawn as a thin strip over them rather than replacing
        // them.
        var contentLoading = new ProgressBar { IsIndeterminate = true, Height = 3, VerticalAlignment = VerticalAlignment.Top };
        BindPath(contentLoading, Visual.IsVisibleProperty, "IsContentLoading");
        contentHost.Children.Add(contentLoading);

        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Margin = new Thickness(24)
        };
        // The empty-state message appears only when IsContentEmpty is true. Its title and detail
        // text both come from the view model.
        BindPath(emptyState, Visual.IsVisibleProperty, "IsContentEmpty");
        contentHost.Children.Add(emptyState);
        var emptyTitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        };
        BindPath(emptyTitle, TextBlock.TextProperty, "ContentEmptyText");
        emptyState.Children.Add(emptyTitle);
        var emptyDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        BindPath(emptyDetail, TextBlock.TextProperty, "ContentEmptyDetailText");
        emptyDetail.Classes.Add("browserSecondary");
        emptyState.Children.Add(emptyDetail);

        var browsePrompt = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            Spacing = 8
        };
        // The welcome prompt shares the content cell and has its own visibility flag, independent
        // of the empty state.
        BindPath(browsePrompt, Visual.IsVisibleProperty, "ShowBrowsePrompt");
        contentHost.Children.Add(browsePrompt);
        browsePrompt.Children.Add(new TextBlock
        {
            Text = "Welcome to Media Browser",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center
        });
        var promptDetail = new TextBlock
        {
            Text = "Choose File browser for local music, expand a player to browse its services, or switch to Search.",
            MaxWidth = 360,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        BindResource(promptDetail, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        browsePrompt.Children.Add(promptDetail);

        // The selection bar occupies row 1 of the browse panel and collapses whenever no content
        // item is selected.
        var selectionBar = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(8, 0, 8, 8),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(selectionBar, 1);
        BindPath(selectionBar, Visual.IsVisibleProperty, "HasSelectedContentItem");
        BindResource(selectionBar, Border.BackgroundProperty, "SubtleSurfaceBrush");
        BindResource(selectionBar, Border.BorderBrushProperty, "CardBorderBrush");
        browsePanel.Children.Add(selectionBar);

        var selectionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        selectionBar.Child = selectionGrid;

        var selectionDetails = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        selectionGrid.Children.Add(selectionDetails);
        var selectedName = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // The nested path reads ContentName from the selected item. When SelectedContentItem is
        // null, the binding has no value to show.
        BindPath(selectedName, TextBlock.TextProperty, "SelectedContentItem.ContentName");
        selectionDetails.Children.Add(selectedName);
        var selectedStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(selectedStatus, TextBlock.TextProperty, "SelectedContentStatusText");
        selectedStatus.Classes.Add("browserSecondary");
        selectionDetails.Children.Add(selectedStatus);

        var selectionActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(selectionActions, 1);
        selectionGrid.Children.Add(selectionActions);

        // The playback device picker shows only when local streaming controls apply. Its selection
        // writes back two-way to SelectedLocalPlaybackDevice.
        var playbackDevices = new ComboBox
        {
            MinWidth = 150,
            MaxWidth = 200,
            ItemTemplate = CreateTemplate(ViewBuilders.BuildDisplayNameText, serviceProvider)
        };
        BindPath(playbackDevices, ItemsControl.ItemsSourceProperty, "LocalPlaybackDevices");
        BindPath(playbackDevices, SelectingItemsControl.SelectedItemProperty, "SelectedLocalPlaybackDevice", BindingMode.TwoWay);
        BindPath(playbackDevices, Visual.IsVisibleProperty, "ShowLocalStreamingControls");
        AutomationProperties.SetName(playbackDevices, "Playback device");
        selectionActions.Children.Add(playbackDevices);

        // FindTheme returns null when no DefaultButtonStyle theme exists, which leaves the button
        // on its default theme. The same key is also added as a style class.
        var primaryActionButton = new Button { Theme = FindTheme(view, "DefaultButtonStyle") };
        primaryActionButton.Classes.Add("DefaultButtonStyle");
        BindPath(primaryActionButton, ContentControl.ContentProperty, "SelectedPrimaryActionText");
        BindPath(primaryActionButton, Button.CommandProperty, "PlayContentItemCommand");
        // The selected item is passed as the command parameter, so PlayContentItemCommand acts on
        // whatever is selected when the button is pressed.
        BindPath(primaryActionButton, Button.CommandParameterProperty, "SelectedContentItem");
        BindPath(primaryActionButton, Visual.IsVisibleProperty, "CanPlaySelectedContentItem");
        selectionActions.Children.Add(primaryActionButton);

        // The status row has text that takes the free width, followed by the refresh and grid/list
        // toggle link buttons at natural width.
        var statusRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(16, 4, 12, 8),
            ColumnSpacing = 10
        };
        Grid.SetRow(statusRow, 2);
        browsePanel.Children.Add(statusRow);

        var contentStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindPath(contentStatus, TextBlock.TextProperty, "ContentStatusText");
        contentStatus.Classes.Add("browserSecondary");
        statusRow.Children.Add(contentStatus);

        // This is the button that shares RefreshContentCommand with the F5 key binding set up on
        // the view.
        var refreshButton = CreateLinkButton(view, "↻", "RefreshContentCommand");
        Grid.SetColumn(refreshButton, 1);
        ToolTip.SetTip(refreshButton, "Refresh (F5)");
        AutomationProperties.SetName(refreshButton, "Refresh");
        statusRow.Children.Add(refreshButton);

        var toggleViewButton = CreateLinkButton(view, "▦", "ToggleViewCommand");
        Grid.SetColumn(toggleViewButton, 2);
        ToolTip.SetTip(toggleViewButton, "Switch between grid and list");
        AutomationProperties.SetName(toggleViewButton, "Grid / list");
        statusRow.Children.Add(toggleViewButton);

        // Rows: search box, filter checkboxes, progress and status, then results filling the rest.
        // The panel is shown only in search mode.
        var searchPanel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(20, 16, 20, 16),
            RowSpacing = 12
        };
        BindPath(searchPanel, Visual.IsVisibleProperty, "IsSearchPanelVisible");
        contentArea.Children.Add(searchPanel);

        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        searchPanel.Children.Add(searchRow);

        var searchBox = new TextBox
        {
            Name = "SearchBox",
            PlaceholderText = "Search music across your devices",
            CornerRadius = new CornerRadius(6)
        };
        nameScope.Register("SearchBox", searchBox);
        BindPath(searchBox, TextBox.TextProperty, "SearchText", BindingMode.TwoWay);
        AutomationProperties.SetName(searchBox, "Search music");
        searchRow.Children.Add(searchBox);

        // The Clear link runs ClearSearchCommand and sits to the right of the search box.
        var clearButton = CreateLinkButton(view, "Clear", "ClearSearchCommand");
        Grid.SetColumn(clearButton, 1);
        searchRow.Children.Add(clearButton);

        // A WrapPanel moves filters onto a new line when the panel is narrow. Each filter writes
        // two-way to its Include flag, and the last one gets a zero margin via default.
        var filters = new WrapPanel();
        Grid.SetRow(filters, 1);
        searchPanel.Children.Add(filters);
        filters.Children.Add(CreateFilter("Tracks", "IncludeTracks", new Thickness(0, 0, 6, 0)));
        filters.Children.Add(CreateFilter("Albums", "IncludeAlbums", new Thickness(0, 0, 6, 0)));
        filters.Children.Add(CreateFilter("Artists", "IncludeArtists", new Thickness(0, 0, 6, 0)));
        filters.Children.Add(CreateFilter("Playlists", "IncludePlaylists", default));

        var searchProgress = new StackPanel { Spacing = 5 };
        Grid.SetRow(searchProgress, 2);
        searchPanel.Children.Add(searchProgress);
        // The indeterminate bar is visible only while IsSearching is true. The status text below
        // stays in place either way.
        var searchingBar = new ProgressBar { IsIndeterminate = true, Height = 3 };
        BindPath(searchingBar, Visual.IsVisibleProperty, "IsSearching");
        searchProgress.Children.Add(searchingBar);
        var searchStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(searchStatus, TextBlock.TextProperty, "SearchStatusText");
        searchStatus.Classes.Add("browserSecondary");
        searchProgress.Children.Add(searchStatus);

        var searchResultsHost = new Grid();
        Grid.SetRow(searchResultsHost, 3);
        searchPanel.Children.Add(searchResultsHost);

        var searchHint = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
            Margin = new Thickness(24)
        };
        // The leading "!" negates HasSearched, so the hint shows until the first search has run
        // and then hides.
        BindPath(searchHint, Visual.IsVisibleProperty, "!HasSearched");
        searchResultsHost.Children.Add(searchHint);
        searchHint.Children.Add(new TextBlock
        {
            Text = "Search for music",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center
        });
        var searchHintDetail = new TextBlock
        {
            Text = "Search across all your connected devices",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        BindResource(searchHintDetail, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        searchHint.Children.Add(searchHintDetail);

        // The results scroll inside the star row. Each entry of SearchResultGroups is rendered by
        // the BuildItemsPanel template.
        var searchResultsViewport = new ScrollViewer();
        searchResultsHost.Children.Add(searchResultsViewport);
        var searchResults = new ItemsControl { ItemTemplate = CreateTemplate(ViewBuilders.BuildItemsPanel, serviceProvider) };
        BindPath(searchResults, ItemsControl.ItemsSourceProperty, "SearchResultGroups");
        searchResultsViewport.Content = searchResults;

        // The scope is attached to the view and then completed only after every Register call
        // above. Completing it marks registration as finished, so later name lookups resolve
        // against a fixed set.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds the icon-plus-label content for a mode radio button. Both parts bind their colour to
    /// the owner's Foreground, so whatever foreground the owner's styles set for checked or hover
    /// states recolours the icon and the text together.
    /// </summary>
    private static StackPanel CreateModeContent(RadioButton owner, string iconData, string text)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(iconData),
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding with Source = owner targets that exact button directly. It does not need the
        // icon to be in the visual tree yet.
        icon.Bind(Path.StrokeProperty, new ReflectionBinding("Foreground") { Source = owner });

        var label = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("Foreground") { Source = owner });

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        content.Children.Add(icon);
        content.Children.Add(label);
        return content;
    }

    /// <summary>
    /// Creates a themed icon-only navigation button bound to the given command path. The automation
    /// name and tooltip give it an accessible label, since it shows no text.
    /// </summary>
    private static Button CreateNavigationButton(MediaBrowserView view, string commandPath, string automationName, string tip, string iconData)
    {
        var button = new Button { Theme = FindTheme(view, "MediaControlButtonStyle") };
        button.Classes.Add("MediaControlButtonStyle");
        button.Classes.Add("browserNavigation");
        BindPath(button, Button.CommandProperty, commandPath);
        AutomationProperties.SetName(button, automationName);
        ToolTip.SetTip(button, tip);

        var icon = new Path
        {
            Data = Geometry.Parse(iconData),
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.3
        };
        // Unlike CreateModeContent, the stroke colour is found by searching upward for the nearest
        // Button ancestor. It therefore resolves only once the icon is placed inside the button.
        icon.Bind(Path.StrokeProperty, new ReflectionBinding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });
        button.Content = icon;
        return button;
    }

    /// <summary>
    /// Creates a text-only button with the TextLinkButtonStyle theme and class, bound to a command
    /// on the DataContext.
    /// </summary>
    private static Button CreateLinkButton(MediaBrowserView view, string content, string commandPath)
    {
        var button = new Button { Theme = FindTheme(view, "TextLinkButtonStyle"), Content = content };
        button.Classes.Add("TextLinkButtonStyle");
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Both content lists are built here so they share the same items, two-way selection, and
    /// double-tap, key and context-menu handlers. Only their template and automation name differ.
    /// </summary>
    private static ListBox CreateContentList(MediaBrowserView view, string automationName, IDataTemplate itemTemplate)
    {
        var list = new ListBox { ItemTemplate = itemTemplate };
        list.Classes.Add("browserContent");
        BindPath(list, ItemsControl.ItemsSourceProperty, "CurrentContentItems");
        BindPath(list, SelectingItemsControl.SelectedItemProperty, "SelectedContentItem", BindingMode.TwoWay);
        list.DoubleTapped += view.OpenSelectedContent;
        list.KeyDown += view.ContentKeyDown;
        list.ContextRequested += view.ContentContextRequested;
        AutomationProperties.SetName(list, automationName);
        return list;
    }

    /// <summary>
    /// Creates a filter checkbox whose checked state writes two-way to the given view-model flag.
    /// </summary>
    private static CheckBox CreateFilter(string content, string isCheckedPath, Thickness margin)
    {
        var filter = new CheckBox { Content = content, Margin = margin };
        filter.Classes.Add("browserFilter");
        BindPath(filter, ToggleButton.IsCheckedProperty, isCheckedPath, BindingMode.TwoWay);
        return filter;
    }

    /// <summary>
    /// Wraps a ViewBuilders function as a DataTemplate whose content is built fresh for each item.
    /// </summary>
    private static DataTemplate CreateTemplate(Func<IServiceProvider, object> build, IServiceProvider serviceProvider) =>
        new() { Content = DeferBuild(build, serviceProvider) };

    /// <summary>
    /// Ignores the provider passed in at build time and always uses the captured one. Each call
    /// creates a new control and a new NameScope, so names inside one item cannot collide with
    /// another item's. The result must be a Control, or the cast throws.
    /// </summary>
    private static Func<IServiceProvider?, object?> DeferBuild(Func<IServiceProvider, object> build, IServiceProvider serviceProvider) =>
        _ => new TemplateResult<Control>((Control)build(serviceProvider), new NameScope());

    /// <summary>
    /// Looks in the view's resources first and falls back to the application's only if that fails.
    /// A key that is found but holds something other than a ControlTheme also yields null, just
    /// like a missing key.
    /// </summary>
    private static ControlTheme? FindTheme(MediaBrowserView view, string key) =>
        view.TryFindResource(key, out var theme) || (Application.Current?.TryFindResource(key, out theme) ?? false)
            ? theme as ControlTheme
            : null;

    /// <summary>
    /// Binds by path against the target's DataContext, resolved at runtime by reflection.
    /// BindingMode.Default lets each property use its own default direction.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default) =>
        target.Bind(property, new ReflectionBinding(path) { Mode = mode });

    /// <summary>
    /// The resource observable supplies the current value for the key and pushes new values when
    /// that resource changes, such as on a theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
