using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using ValsaNia.Presentation.Setup;

namespace ValsaNia.Mac.Controls.Setup
{
    // The pieces of the code-built wizard (SetupWizardWindow.Layout.cs) that its other parts call and no
    // file holds: the named page scroller, the logo glow brush and the welcome page's step rows.
    public partial class SetupWizardWindow
    {
        private ScrollViewer PageScroll => this.FindControl<ScrollViewer>("PageScroll")!;

        private static IBrush CreateLogoGlow()
        {
            return new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.Parse("#FF3B82F6"), 0),
                    new GradientStop(Color.Parse("#003B82F6"), 1)
                }
            };
        }

        private static IDataTemplate CreateStepTemplate()
        {
            return new FuncDataTemplate<SetupWizardFlow.Step>((step, _) =>
            {
                var number = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(12),
                    Child = new TextBlock { Text = step?.Number.ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 }
                };
                number.Bind(Border.BackgroundProperty, number.GetResourceObservable("SubtleSurfaceBrush"));
                var text = new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new TextBlock { Text = step?.Title, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = step?.Overview, TextWrapping = TextWrapping.Wrap, Classes = { "settingsCaption" } }
                    }
                };
                return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 10), Children = { number, text } };
            });
        }
    }
}
