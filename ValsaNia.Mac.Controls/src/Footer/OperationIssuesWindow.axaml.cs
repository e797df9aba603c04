using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.Footer;

/// <summary>Window that lists retained operation issues and allows them to be acknowledged.</summary>
public partial class OperationIssuesWindow : Window
{
    /// <summary>Initializes a new <see cref="OperationIssuesWindow"/>.</summary>
    public OperationIssuesWindow()
    {
        // Loads the markup, whose bindings resolve by reflection against whatever DataContext the
        // caller assigns.
        InitializeComponent();
    }
}
