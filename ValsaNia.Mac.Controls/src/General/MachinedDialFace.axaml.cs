/*
 * Templated control whose only setting of its own is a styled FaceRingOpacity property, which
 * defaults to fully opaque.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace ValsaNia.Mac.Controls.General;

public class MachinedDialFace : TemplatedControl
{
    public static readonly StyledProperty<double> FaceRingOpacityProperty =
        AvaloniaProperty.Register<MachinedDialFace, double>(nameof(FaceRingOpacity), 1);

    public double FaceRingOpacity
    {
        get => GetValue(FaceRingOpacityProperty);
        set => SetValue(FaceRingOpacityProperty, value);
    }
}
