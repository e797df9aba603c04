using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views.NodeSubControls;

/// <summary>Active-device input-source dropdown and optional activate button.</summary>
public partial class NodeInputSourceControl : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="NodeInputSourceControl"/> class.</summary>
    public NodeInputSourceControl() => InitializeComponent();
}
