/*
 * Builds, in code, the controls for two kinds of list rows in MediaBrowserView: a favorite entry
 * with a navigate link and a remove link, and a media item with artwork and three lines of text.
 * Each builder takes an IServiceProvider and returns a new Grid whose children are bound to the
 * row's DataContext, so one builder serves every item. The favorite row also gets the enclosing
 * MediaBrowserView through the provider's root object. It uses that view to close the favorites on
 * navigation and as the first place to look for the link button theme.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

public partial class MediaBrowserView : UserControl, IDisposable
{
    private partial class ViewBuilders
    {
        /// <summary>
        /// Serves both as the style class added to the buttons and as the resource key of the
        /// ControlTheme that FindTextLinkTheme looks up.
        /// </summary>
        private const string TextLinkButtonStyle = "TextLinkButtonStyle";

        public static object BuildFavoriteButtonRow(IServiceProvider serviceProvider)
        {
            // Null when the provider has no root object or the root is not a MediaBrowserView. The
            // row still binds, but clicks then leave the favorites open.
            MediaBrowserView? root = GetRootView(serviceProvider);

            // The star column gives the name all the spare width, and the Auto column keeps the
            // remove button at its natural width on the right.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var navigateButton = new Button();
            grid.Children.Add(navigateButton);
            navigateButton.Classes.Add(TextLinkButtonStyle);
            navigateButton.Theme = FindTextLinkTheme(root);
            navigateButton.Bind(ContentControl.ContentProperty, new Binding("Name"));
            navigateButton.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
            navigateButton.Bind(ToolTip.TipProperty, new Binding("Detail"));
            navigateButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            if (root is not null)
            {
                // Registered for direct and bubbling routes with handledEventsToo false, so
                // CloseFavorites runs alongside the bound NavigateCommand but is skipped if the
                // click was already marked handled.
                navigateButton.AddHandler(
                    Button.ClickEvent,
                    new EventHandler<RoutedEventArgs>(root.CloseFavorites),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble,
                    false);
            }

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add(TextLinkButtonStyle);
            removeButton.Theme = FindTextLinkTheme(root);
            removeButton.Content = "×";
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            // The button shows only a glyph, so assistive tools read this name instead.
            AutomationProperties.SetName(removeButton, "Remove favorite");

            return grid;
        }

        public static object BuildMediaItemRow(IServiceProvider serviceProvider)
        {
            // The 44-pixel column leaves 4 pixels beside the 40-pixel artwork, and ColumnSpacing
            // adds 10 more before the text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("44,*"),
                ColumnSpacing = 10,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var artwork = new MediaArtwork
            {
                Width = 40,
                Height = 40
            };
            grid.Children.Add(artwork);
            // All candidate image sources and the badge settings are bound, so a row picks up
            // whichever ones its item supplies.
            artwork.Bind(MediaArtwork.ArtworkProperty, new Binding("ContentRegistrationIcon"));
            artwork.Bind(MediaArtwork.UrlProperty, new Binding("ContentImageUrl"));
            artwork.Bind(MediaArtwork.ShellIconProperty, new Binding("ContentShellIcon"));
            artwork.Bind(MediaArtwork.StatusColorProperty, new Binding("ContentStatusColor"));
            artwork.Bind(MediaArtwork.ShowStatusProperty, new Binding("ShowContentStatusBadge"));

            var textPanel = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 1);

            var nameText = new TextBlock();
            textPanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("ContentName"));
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.FontSize = 12;
            nameText.FontWeight = FontWeight.SemiBold;

            var secondaryText = new TextBlock();
            textPanel.Children.Add(secondaryText);
            secondaryText.Bind(TextBlock.TextProperty, new Binding("ContentSecondaryText"));
            secondaryText.TextTrimming = TextTrimming.CharacterEllipsis;
            secondaryText.Classes.Add("browserSecondary");

            var typeText = new TextBlock();
            textPanel.Children.Add(typeText);
            typeText.Bind(TextBlock.TextProperty, new Binding("ContentTypeText"));
            typeText.Classes.Add("browserSecondary");

            return grid;
        }

        private static MediaBrowserView? GetRootView(IServiceProvider serviceProvider)
            => (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject
                as MediaBrowserView;

        /// <summary>
        /// Searches the root view's resources first, then the current application's. If neither
        /// yields a ControlTheme under the key, the result is null and the button is left without
        /// an explicit theme.
        /// </summary>
        private static ControlTheme? FindTextLinkTheme(MediaBrowserView? root)
            => (root?.FindResource(TextLinkButtonStyle)
                ?? Application.Current?.FindResource(TextLinkButtonStyle)) as ControlTheme;
    }
}
