using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Styling;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

/// <summary>
/// The view's own styles, for the classes BuildVisualTree and the ViewBuilders give their elements.
/// </summary>
internal static class XamlLoader
{
    /// <summary>
    /// A new Styles is built per call, and it matches only elements carrying these classes. Items
    /// of a grid ListBox are fixed at 220 wide in a WrapPanel, so the column count follows the
    /// list's width.
    /// </summary>
    public static object BuildMediaBrowserStyles(IServiceProvider serviceProvider) => new Styles
    {
        new Style(x => x.OfType<TextBlock>().Class("browserSecondary"))
        {
            // Secondary text is 11 units at 70% opacity.
            Setters = { new Setter(TextBlock.FontSizeProperty, 11.0), new Setter(Visual.OpacityProperty, 0.7) }
        },
        new Style(x => x.OfType<RadioButton>().Class("browserMode"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        },
        new Style(x => x.OfType<ListBox>().Class("grid"))
        {
            Setters = { new Setter(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel?>(() => new WrapPanel())) }
        },
        new Style(x => x.OfType<ListBox>().Class("grid").Descendant().OfType<ListBoxItem>())
        {
            Setters = { new Setter(Layoutable.WidthProperty, 220.0) }
        }
    };
}
