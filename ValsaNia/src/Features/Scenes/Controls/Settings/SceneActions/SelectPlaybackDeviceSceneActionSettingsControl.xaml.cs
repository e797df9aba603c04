/*
 * Code-behind for a WPF user control whose constructor only calls InitializeComponent to build the
 * layout declared in its paired XAML.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

/// <summary>
/// Interaction logic for SelectPlaybackDeviceSceneActionSettingsControl.xaml
/// </summary>
public partial class SelectPlaybackDeviceSceneActionSettingsControl : UserControl
{
    public SelectPlaybackDeviceSceneActionSettingsControl()
    {
        InitializeComponent();
    }
}
