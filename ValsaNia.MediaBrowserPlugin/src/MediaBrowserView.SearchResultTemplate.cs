/*
 * Builds the visual tree in code for one search-result row: a rounded card holding a 40-pixel
 * artwork image, three lines of text and a Play button. The artwork and text bind by reflection to
 * the row's data context. The button's command comes from the root view's data context, and the
 * button passes the row item itself as the parameter. The owning view is looked up through the
 * service provider and may be null, in which case the context-menu handler and the theme lookup
 * are skipped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ValsaNia.MediaBrowser.Shared;
using System;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

public partial class MediaBrowserView : UserControl, IDisposable
{
	private partial class ViewBuilders
	{
		public static object BuildLayoutTree(IServiceProvider serviceProvider)
		{
			// The result is null when no root object provider is registered or the root is not a
			// MediaBrowserView.
			MediaBrowserView view = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MediaBrowserView;

			Border border = new Border
			{
				CornerRadius = new CornerRadius(6.0),
				Padding = new Thickness(10.0),
				Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
			};
			// Binding to the resource observable keeps the background in step when the resource
			// changes.
			border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SubtleSurfaceBrush"));
			if (view != null)
			{
				// Direct plus Bubble catches context requests raised on the card itself or
				// bubbling up from its children.
				border.AddHandler(Control.ContextRequestedEvent, view.SearchContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
			}

			// The first column holds the artwork at a fixed 40 pixels, the star column fills the
			// remaining width, and the auto column fits the button.
			Grid grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions
				{
					new ColumnDefinition(new GridLength(40.0, GridUnitType.Pixel)),
					new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
					new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
				},
				ColumnSpacing = 10.0
			};
			border.Child = grid;

			MediaArtwork mediaArtwork = new MediaArtwork
			{
				Width = 40.0,
				Height = 40.0
			};
			mediaArtwork.Bind(MediaArtwork.UrlProperty, new ReflectionBinding("ImageUrl"));
			grid.Children.Add(mediaArtwork);

			StackPanel stackPanel = new StackPanel
			{
				Spacing = 3.0
			};
			Grid.SetColumn(stackPanel, 1);
			grid.Children.Add(stackPanel);

			TextBlock nameText = new TextBlock
			{
				FontSize = 12.0,
				TextTrimming = TextTrimming.CharacterEllipsis,
				FontWeight = FontWeight.SemiBold
			};
			nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
			stackPanel.Children.Add(nameText);

			TextBlock subtitleText = new TextBlock
			{
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			subtitleText.Bind(TextBlock.TextProperty, new ReflectionBinding("SubtitleText"));
			subtitleText.Classes.Add("browserSecondary");
			stackPanel.Children.Add(subtitleText);

			TextBlock deviceText = new TextBlock();
			deviceText.Bind(TextBlock.TextProperty, new ReflectionBinding("SourceDeviceName"));
			deviceText.Classes.Add("browserSecondary");
			stackPanel.Children.Add(deviceText);

			Button button = new Button
			{
				Content = "Play",
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(button, 2);
			button.Classes.Add("DefaultButtonStyle");
			// The class is always added, but the theme is set only if the resource exists and is a
			// ControlTheme.
			if (view != null && view.TryFindResource("DefaultButtonStyle", out object theme) && theme is ControlTheme controlTheme)
			{
				button.Theme = controlTheme;
			}
			// The service provider is passed so that #BrowserRoot can be resolved outside the
			// row's own data context.
			button.Bind(Button.CommandProperty, new ReflectionBindingExtension("#BrowserRoot.DataContext.SearchPlayNowCommand").ProvideValue(serviceProvider));
			// A path-less binding passes the row's whole data item as the command parameter.
			button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
			grid.Children.Add(button);

			return border;
		}
	}
}
