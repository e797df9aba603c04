/*
 * Code-behind for the amplifier volume settings control; its constructor only loads the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>
/// Interaction logic for SetAmplifierVolumePresetActionSettingsControl.xaml
/// </summary>
public partial class SetAmplifierVolumePresetActionSettingsControl : UserControl
{
	public SetAmplifierVolumePresetActionSettingsControl()
	{
		InitializeComponent();
	}
}
