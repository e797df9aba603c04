using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views.NodeSubControls;

/// <summary>Active-device now-playing dropdown row.</summary>
public partial class NodeNowPlayingControl : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="NodeNowPlayingControl"/> class.</summary>
    public NodeNowPlayingControl() => InitializeComponent();
}
