namespace ValsaNia.Mac.Controls.Footer;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Footer panel asking users whether they like the app, with thumbs up / thumbs down
/// buttons and an option to stop showing the prompt.
/// </summary>
public partial class FeedbackPanel : UserControl
{
    public FeedbackPanel()
    {
        // Loads the axaml layout; without it the panel shows nothing, and its buttons bind to the
        // inherited view model.
        InitializeComponent();
    }
}
