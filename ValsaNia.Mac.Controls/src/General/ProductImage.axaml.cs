/*
 * Shows a product image with a fallback icon when no image is present. Assigning ImageData decodes
 * it into Source, and each Source change runs UpdateImage, which shows or hides the fallback and
 * recomputes the backdrop brush. ImageCornerRadius is copied into the control's own CornerRadius.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard;

namespace ValsaNia.Mac.Controls.General;

public partial class ProductImage : UserControl
{
    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<ProductImage, IImage?>(nameof(Source));

    public static readonly StyledProperty<double> ImageCornerRadiusProperty =
        AvaloniaProperty.Register<ProductImage, double>(nameof(ImageCornerRadius), 8);

    public static readonly StyledProperty<Stretch> StretchProperty =
        AvaloniaProperty.Register<ProductImage, Stretch>(nameof(Stretch), Stretch.Uniform);

    public static readonly StyledProperty<string> FallbackIconProperty =
        AvaloniaProperty.Register<ProductImage, string>(nameof(FallbackIcon), "\uE7F4");

    /// <summary>
    /// Base64 image data as the device view models hold it; a change decodes it into Source
    /// (blank or undecodable data leaves no image, so the fallback icon shows).
    /// </summary>
    public static readonly StyledProperty<string?> ImageDataProperty =
        AvaloniaProperty.Register<ProductImage, string?>(nameof(ImageData));

    public string? ImageData
    {
        get => GetValue(ImageDataProperty);
        set => SetValue(ImageDataProperty, value);
    }

    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double ImageCornerRadius
    {
        get => GetValue(ImageCornerRadiusProperty);
        set => SetValue(ImageCornerRadiusProperty, value);
    }

    public Stretch Stretch
    {
        get => GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public string FallbackIcon
    {
        get => GetValue(FallbackIconProperty);
        set => SetValue(FallbackIconProperty, value);
    }

    public ProductImage()
    {
        // This matches ImageCornerRadius's default of 8. A default value raises no property
        // change, so the copy in OnPropertyChanged would not run until ImageCornerRadius is set.
        CornerRadius = new CornerRadius(8);
        InitializeComponent();
        // Source starts null here, so the fallback is shown and the backdrop is set for no image.
        UpdateImage();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ImageDataProperty)
            Source = ImageUtilities.DecodeBase64(ImageData ?? string.Empty);

        if (change.Property == SourceProperty)
            UpdateImage();

        if (change.Property == ImageCornerRadiusProperty)
            SetCurrentValue(CornerRadiusProperty, new CornerRadius(ImageCornerRadius));
    }

    private void UpdateImage()
    {
        // Named parts are null until InitializeComponent runs. Changes that arrive earlier are
        // skipped, and the constructor's call covers them afterwards.
        if (Fallback is null)
            return;

        Fallback.IsVisible = Source is null;
        Backdrop.Background = ImageUtilities.BackgroundFor(Source);
    }
}
