using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

public partial class MediaBrowserView : UserControl, IDisposable
{
#if MEDIA_BROWSER_VIEW_MODEL
    // Another version of the view, built on a MediaBrowserViewModel
    // that no file holds; the constructor and Dispose in MediaBrowserView.axaml.cs are built.
    /// <summary>
    /// Hooks DataContextChanged so each view model assigned to this view is started as soon as it
    /// arrives.
    /// </summary>
    public MediaBrowserView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MediaBrowserViewModel vm)
        {
            // The returned task is not awaited, so the handler returns at once and any exception
            // stays on the task. A view model assigned twice is started twice.
            vm.StartAsync();
        }
    }

    /// <summary>
    /// Disposes whatever DataContext holds at the moment of the call, which may differ from the
    /// view model that was started.
    /// </summary>
    public void Dispose()
        => (DataContext as IDisposable)?.Dispose();
#endif

    private partial class ViewBuilders
    {
        public static object BuildRootGrid(IServiceProvider serviceProvider)
        {
            var artwork = new MediaArtwork
            {
                Width = 24,
                Height = 24,
                [!MediaArtwork.ArtworkProperty] = new ReflectionBinding("ContentRegistrationIcon"),
                [!MediaArtwork.UrlProperty] = new ReflectionBinding("ContentImageUrl"),
                [!MediaArtwork.ShellIconProperty] = new ReflectionBinding("ContentShellIcon"),
            };

            var nameText = CreateCellText("ContentName");
            Grid.SetColumn(nameText, 1);

            // First column matches the 24 pixel artwork width, and the rest goes to the name.
            var nameGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("24,*"),
                ColumnSpacing = 12,
            };
            nameGrid.Children.Add(artwork);
            nameGrid.Children.Add(nameText);

            var secondaryText = CreateCellText("ContentSecondaryText");
            // Column 0 of the root grid holds nameGrid, so the text cells take columns 1 to 3,
            // matching the fixed widths 175, 125 and 65.
            Grid.SetColumn(secondaryText, 1);

            var typeText = CreateCellText("ContentTypeText");
            Grid.SetColumn(typeText, 2);

            var detailText = CreateCellText("ContentDetailText");
            Grid.SetColumn(detailText, 3);

            // The star column gets what is left after 365 pixels of fixed columns plus three 8
            // pixel gaps, 389 pixels in all.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,175,125,65"),
                ColumnSpacing = 8,
            };
            root.Children.Add(nameGrid);
            root.Children.Add(secondaryText);
            root.Children.Add(typeText);
            root.Children.Add(detailText);
            return root;
        }

        public static object BuildDisplayNameText(IServiceProvider serviceProvider)
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName"),
            };
        }

        public static object BuildItemsPanel(IServiceProvider serviceProvider)
        {
            var headerText = new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("Header"),
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
            };

            var countText = new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("CountLabel"),
            };
            countText.Classes.Add("browserSecondary");

            var itemsControl = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new ReflectionBinding("Items"),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildLayoutTree(serviceProvider)),
            };

            var panel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 16),
            };
            panel.Children.Add(headerText);
            panel.Children.Add(countText);
            panel.Children.Add(itemsControl);
            return panel;
        }

        private static TextBlock CreateCellText(string bindingPath)
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding(bindingPath),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
    }
}
