using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views.NodeSubControls;

/// <summary>Single read-only polled status indicator with optional stripe fill.</summary>
public partial class NodeStatusRowControl : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="NodeStatusRowControl"/> class.</summary>
    public NodeStatusRowControl() => InitializeComponent();
}
