/*
 * Code-behind for a WPF user control whose constructor only calls InitializeComponent to build its
 * XAML layout.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

/// <summary>
/// Interaction logic for SelectInputSourceSceneActionSettingsControl.xaml
/// </summary>
public partial class SelectInputSourceSceneActionSettingsControl : UserControl
{
    public SelectInputSourceSceneActionSettingsControl()
    {
        InitializeComponent();
    }
}
