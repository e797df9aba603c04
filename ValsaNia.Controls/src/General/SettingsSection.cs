using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Controls.General;

/// <summary>
/// A HeaderedContentControl styled as a settings section card.
/// Set <c>Header</c>, <c>Description</c>, and <c>Content</c> for the card.
/// </summary>
public class SettingsSection : HeaderedContentControl
{
    /// <summary>
    /// The fixed default glyph is shown when no Icon is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(SettingsSection),
            new PropertyMetadata("\uE713"));

    /// <summary>
    /// Empty rather than null, so a template showing the description always gets text.
    /// </summary>
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsSection),
            new PropertyMetadata(string.Empty));

    static SettingsSection()
    {
        // Points the default style key at this type, so the control takes its look from a style
        // keyed by SettingsSection.
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SettingsSection), new FrameworkPropertyMetadata(typeof(SettingsSection)));
    }

    /// <summary>Segoe MDL2 icon glyph shown alongside the section title.</summary>
    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Supporting text shown beneath the title.</summary>
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
}
