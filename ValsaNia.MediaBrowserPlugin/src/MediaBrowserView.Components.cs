using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

/// <summary>
/// What the view's XAML would have generated: the named elements and InitializeComponent, which
/// builds the tree in code (BuildVisualTree) with this view as the root object.
/// </summary>
public partial class MediaBrowserView
{
    private TreeView BrowseNavTree = null!;
    private TextBox SearchBox = null!;
    private Button FavoritesButton = null!;

    private void InitializeComponent()
    {
        BuildVisualTree(new ViewContext(this), this);
        BrowseNavTree = this.FindControl<TreeView>("BrowseNavTree")!;
        SearchBox = this.FindControl<TextBox>("SearchBox")!;
        FavoritesButton = this.FindControl<Button>("FavoritesButton")!;
    }

    /// <summary>
    /// The services a XAML-built template asks for: the root view and its name scope.
    /// </summary>
    private sealed class ViewContext(MediaBrowserView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;

        public object IntermediateRootObject => view;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IRootObjectProvider) ? this
            : serviceType == typeof(INameScope) ? NameScope.GetNameScope(view)
            : null;
    }

    private partial class ViewBuilders
    {
        /// <summary>
        /// One navigation tree node: its picture, name and optional subtitle.
        /// </summary>
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*"), ColumnSpacing = 10 };
            grid.Children.Add(new MediaArtwork
            {
                Width = 32,
                Height = 28,
                [!MediaArtwork.ArtworkProperty] = new ReflectionBinding("RegistrationIcon"),
                [!MediaArtwork.ShellIconProperty] = new ReflectionBinding("ShellIcon"),
                [!MediaArtwork.StatusColorProperty] = new ReflectionBinding("DeviceStatusColor"),
                [!MediaArtwork.ShowStatusProperty] = new ReflectionBinding("IsDeviceNode"),
                [!MediaArtwork.UrlProperty] = new ReflectionBinding("ImageUrl"),
            });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName"),
            });
            var subTitle = new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("SubTitle"),
                [!Visual.IsVisibleProperty] = new ReflectionBinding("HasSubTitle"),
            };
            subTitle.Classes.Add("browserSecondary");
            text.Children.Add(subTitle);
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// One search source: a check box that includes or excludes the device from searches.
        /// </summary>
        public static object BuildIncludeCheckBox(IServiceProvider serviceProvider)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*"), ColumnSpacing = 10 };
            grid.Children.Add(new MediaArtwork
            {
                Width = 32,
                Height = 28,
                [!MediaArtwork.ArtworkProperty] = new ReflectionBinding("RegistrationIcon"),
            });
            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock { FontSize = 12, [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName") });
            var status = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("StatusText") };
            status.Classes.Add("browserSecondary");
            text.Children.Add(status);
            grid.Children.Add(text);
            return new CheckBox
            {
                Margin = new Thickness(0, 4, 0, 4),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = grid,
                [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("IsIncluded") { Mode = BindingMode.TwoWay },
            };
        }
    }
}
