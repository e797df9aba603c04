using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls;

/// <summary>
/// The picture of an audio component in the device selector. The repository has no device art, so it draws
/// the fallback glyph geometry (FallbackGeometryData) in FallbackForeground for every component type.
/// </summary>
public class AudioComponentImage : Decorator
{
    /// <summary>
    /// This property has no change callback, so setting it never redraws the path.
    /// </summary>
    public static readonly DependencyProperty AudioComponentTypeProperty =
        DependencyProperty.Register(nameof(AudioComponentType), typeof(AudioComponentType?), typeof(AudioComponentImage));

    public static readonly DependencyProperty FallbackGeometryDataProperty =
        DependencyProperty.Register(nameof(FallbackGeometryData), typeof(string), typeof(AudioComponentImage),
            new PropertyMetadata(null, (d, _) => ((AudioComponentImage)d).UpdateFallback()));

    public static readonly DependencyProperty FallbackForegroundProperty =
        DependencyProperty.Register(nameof(FallbackForeground), typeof(Brush), typeof(AudioComponentImage),
            new PropertyMetadata(Brushes.Gray, (d, _) => ((AudioComponentImage)d).UpdateFallback()));

    private readonly Path _path = new() { Stretch = Stretch.Uniform };

    public AudioComponentImage()
    {
        Child = _path;
    }

    public AudioComponentType? AudioComponentType
    {
        get => (AudioComponentType?)GetValue(AudioComponentTypeProperty);
        set => SetValue(AudioComponentTypeProperty, value);
    }

    public string? FallbackGeometryData
    {
        get => (string?)GetValue(FallbackGeometryDataProperty);
        set => SetValue(FallbackGeometryDataProperty, value);
    }

    public Brush? FallbackForeground
    {
        get => (Brush?)GetValue(FallbackForegroundProperty);
        set => SetValue(FallbackForegroundProperty, value);
    }

    private void UpdateFallback()
    {
        _path.Fill = FallbackForeground;
        try
        {
            // Blank or null data gives an empty shape instead of parsing.
            _path.Data = string.IsNullOrWhiteSpace(FallbackGeometryData) ? null : Geometry.Parse(FallbackGeometryData);
        }
        catch (FormatException)
        {
            // Malformed path markup leaves the image empty instead of throwing out of a property
            // setter.
            _path.Data = null;
        }
    }
}
