/*
 * Code-behind for the amplifier volume scene action settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

public partial class SetAmplifierVolumeSceneActionSettingsControl : UserControl
{
    public SetAmplifierVolumeSceneActionSettingsControl()
    {
        InitializeComponent();
    }
}
