namespace ValsaNia.StreamDeckPlugin.UI;

/// <summary>Footer control showing a new-version indicator.</summary>
public partial class StreamDeckFooterControl : System.Windows.Controls.UserControl
{
    /// <summary>Initializes a new instance of <see cref="StreamDeckFooterControl"/>.</summary>
    public StreamDeckFooterControl()
    {
        // Loads the XAML and assigns NewVersionText; before this call that field is null.
        InitializeComponent();
    }
}
