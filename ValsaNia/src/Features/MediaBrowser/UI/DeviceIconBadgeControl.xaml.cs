/*
 * Exposes the inputs of a WPF user control that draws an item icon from one of several sources,
 * plus an optional status badge. Callers set the writable dependency properties, usually through
 * bindings. For three of the sources, a property-changed callback recomputes a matching read-only
 * flag (HasRegistrationIcon, HasShellIcon, HasImage) that the markup can trigger on. These flags
 * are registered through private keys, so only this class can write them and outside bindings can
 * only read them. The glyph, status brush, badge visibility and animation flag are plain stored
 * values with no callbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
///     Renders the MediaBrowser device-family icon (glyph or external image) with the optional status badge.
/// </summary>
public partial class DeviceIconBadgeControl : UserControl
{
    /// <summary>
    /// The callback reads RegistrationIcon back from the instance rather than using the event's new
    /// value. Either way, HasRegistrationIcon becomes true exactly when a bitmap is set and false
    /// when it is cleared to null.
    /// </summary>
    public static readonly DependencyProperty RegistrationIconProperty =
        DependencyProperty.Register(nameof(RegistrationIcon), typeof(BitmapImage), typeof(DeviceIconBadgeControl),
            new PropertyMetadata(null, static (d, _) => ((DeviceIconBadgeControl)d).HasRegistrationIcon = ((DeviceIconBadgeControl)d).RegistrationIcon is not null));

    /// <summary>
    /// Keeping the key private is what makes HasRegistrationIcon read-only from outside; only the
    /// private setter below holds it.
    /// </summary>
    private static readonly DependencyPropertyKey HasRegistrationIconPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasRegistrationIcon), typeof(bool), typeof(DeviceIconBadgeControl), new PropertyMetadata(false));

    public static readonly DependencyProperty HasRegistrationIconProperty =
        HasRegistrationIconPropertyKey.DependencyProperty;

    /// <summary>
    /// Setting any non-null ImageSource turns HasShellIcon on, and clearing it back to null turns
    /// it off.
    /// </summary>
    public static readonly DependencyProperty ShellIconProperty =
        DependencyProperty.Register(nameof(ShellIcon), typeof(ImageSource), typeof(DeviceIconBadgeControl),
            new PropertyMetadata(null, static (d, e) => ((DeviceIconBadgeControl)d).HasShellIcon = e.NewValue is not null));

    private static readonly DependencyPropertyKey HasShellIconPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasShellIcon), typeof(bool), typeof(DeviceIconBadgeControl), new PropertyMetadata(false));

    public static readonly DependencyProperty HasShellIconProperty =
        HasShellIconPropertyKey.DependencyProperty;

    /// <summary>
    /// HasImage uses IsNullOrEmpty, so an empty string counts the same as null: ImageUrl = ""
    /// leaves HasImage false, while any non-empty text, even whitespace, makes it true. No check is
    /// made that the text is a usable address.
    /// </summary>
    public static readonly DependencyProperty ImageUrlProperty =
        DependencyProperty.Register(nameof(ImageUrl), typeof(string), typeof(DeviceIconBadgeControl),
            new PropertyMetadata(null, static (d, e) => ((DeviceIconBadgeControl)d).HasImage = !string.IsNullOrEmpty((string?)e.NewValue)));

    private static readonly DependencyPropertyKey HasImagePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasImage), typeof(bool), typeof(DeviceIconBadgeControl), new PropertyMetadata(false));

    public static readonly DependencyProperty HasImageProperty =
        HasImagePropertyKey.DependencyProperty;

    /// <summary>
    /// This default applies to every instance that never sets IconGlyph, so the control still shows
    /// a glyph when no image source is given.
    /// </summary>
    public static readonly DependencyProperty IconGlyphProperty =
        DependencyProperty.Register(nameof(IconGlyph), typeof(string), typeof(DeviceIconBadgeControl),
            new PropertyMetadata("\uE7F4"));

    public static readonly DependencyProperty StatusColorProperty =
        DependencyProperty.Register(nameof(StatusColor), typeof(SolidColorBrush), typeof(DeviceIconBadgeControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ShowStatusBadgeProperty =
        DependencyProperty.Register(nameof(ShowStatusBadge), typeof(bool), typeof(DeviceIconBadgeControl),
            new PropertyMetadata(false));

    /// <summary>
    /// No callback is attached; the value is simply held for bindings to read.
    /// </summary>
    public static readonly DependencyProperty IsAnimatingProperty =
        DependencyProperty.Register(nameof(IsAnimating), typeof(bool), typeof(DeviceIconBadgeControl),
            new PropertyMetadata(false));

    public DeviceIconBadgeControl()
    {
        InitializeComponent();
    }

    public BitmapImage? RegistrationIcon
    {
        get => (BitmapImage?)GetValue(RegistrationIconProperty);
        set => SetValue(RegistrationIconProperty, value);
    }

    public bool HasRegistrationIcon
    {
        get => (bool)GetValue(HasRegistrationIconProperty);
        // The setter writes through the key; a plain SetValue on HasRegistrationIconProperty would
        // throw, because WPF rejects writes to a read-only property made without its key.
        private set => SetValue(HasRegistrationIconPropertyKey, value);
    }

    public ImageSource? ShellIcon
    {
        get => (ImageSource?)GetValue(ShellIconProperty);
        set => SetValue(ShellIconProperty, value);
    }

    public bool HasShellIcon
    {
        get => (bool)GetValue(HasShellIconProperty);
        private set => SetValue(HasShellIconPropertyKey, value);
    }

    public string? ImageUrl
    {
        get => (string?)GetValue(ImageUrlProperty);
        set => SetValue(ImageUrlProperty, value);
    }

    public bool HasImage
    {
        get => (bool)GetValue(HasImageProperty);
        private set => SetValue(HasImagePropertyKey, value);
    }

    /// <summary>Glyph character used when no image is available.</summary>
    public string IconGlyph
    {
        get => (string)GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    public SolidColorBrush? StatusColor
    {
        get => (SolidColorBrush?)GetValue(StatusColorProperty);
        set => SetValue(StatusColorProperty, value);
    }

    public bool ShowStatusBadge
    {
        get => (bool)GetValue(ShowStatusBadgeProperty);
        set => SetValue(ShowStatusBadgeProperty, value);
    }

    public bool IsAnimating
    {
        get => (bool)GetValue(IsAnimatingProperty);
        set => SetValue(IsAnimatingProperty, value);
    }
}
