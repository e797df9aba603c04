using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views;

/// <summary>First-open welcome dialog.</summary>
public partial class WelcomeDialog : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="WelcomeDialog"/> class.</summary>
    public WelcomeDialog() => InitializeComponent();
}
