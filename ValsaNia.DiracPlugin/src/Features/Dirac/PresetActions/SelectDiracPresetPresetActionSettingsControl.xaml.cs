/*
 * Code-behind that only loads the view's markup-defined content; it holds no further logic.
 */
using System.Windows.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

/// <summary>
/// Interaction logic for SelectDiracPresetPresetActionSettingsControl.xaml
/// </summary>
public partial class SelectDiracPresetPresetActionSettingsControl : UserControl
{
    public SelectDiracPresetPresetActionSettingsControl()
    {
        InitializeComponent();
    }
}
