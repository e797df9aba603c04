/*
 * A headered content control with two extra styled strings, an icon and a description, that styles
 * and templates can bind to alongside the header and content.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace ValsaNia.Mac.Controls.General
{

    public class SettingsSection : HeaderedContentControl
    {
        /// <summary>
        /// Defaults to a fixed escaped character when unset; Description defaults to empty.
        /// </summary>
        public static readonly StyledProperty<string> IconProperty =
            AvaloniaProperty.Register<SettingsSection, string>(nameof(Icon), "\uE713");

        public static readonly StyledProperty<string> DescriptionProperty =
            AvaloniaProperty.Register<SettingsSection, string>(nameof(Description), string.Empty);

        public string Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string Description
        {
            get => GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

    }
}
