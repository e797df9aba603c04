using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views.NodeSubControls;

/// <summary>Device-node header: icon, name, and status pill.</summary>
public partial class NodeHeaderControl : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="NodeHeaderControl"/> class.</summary>
    public NodeHeaderControl() => InitializeComponent();
}
