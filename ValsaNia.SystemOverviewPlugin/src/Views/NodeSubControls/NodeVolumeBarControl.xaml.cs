using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views.NodeSubControls;

/// <summary>Volume control band shared by active and passive device cards.</summary>
public partial class NodeVolumeBarControl : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="NodeVolumeBarControl"/> class.</summary>
    public NodeVolumeBarControl() => InitializeComponent();
}
