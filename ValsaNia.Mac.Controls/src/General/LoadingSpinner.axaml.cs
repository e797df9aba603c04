/*
 * Code-behind for a spinner user control: it loads its markup in the constructor and defines four
 * styled properties (size, stroke width, brush and a spinning switch) that styles and bindings can
 * set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValsaNia.Mac.Controls.General;

public partial class LoadingSpinner : UserControl
{
    /// <summary>
    /// The defaults are 16 for size, 2 for stroke width, a gray brush and spinning on, so a spinner
    /// placed with no settings uses these values.
    /// </summary>
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LoadingSpinner, double>(nameof(Size), 16);

    public static readonly StyledProperty<double> StrokeWidthProperty =
        AvaloniaProperty.Register<LoadingSpinner, double>(nameof(StrokeWidth), 2);

    public static readonly StyledProperty<IBrush?> SpinnerColorProperty =
        AvaloniaProperty.Register<LoadingSpinner, IBrush?>(nameof(SpinnerColor), Brushes.Gray);

    public static readonly StyledProperty<bool> IsSpinningProperty =
        AvaloniaProperty.Register<LoadingSpinner, bool>(nameof(IsSpinning), true);

    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public double StrokeWidth { get => GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
    public IBrush? SpinnerColor { get => GetValue(SpinnerColorProperty); set => SetValue(SpinnerColorProperty, value); }
    public bool IsSpinning { get => GetValue(IsSpinningProperty); set => SetValue(IsSpinningProperty, value); }

    public LoadingSpinner()
    {
        InitializeComponent();
    }
}
