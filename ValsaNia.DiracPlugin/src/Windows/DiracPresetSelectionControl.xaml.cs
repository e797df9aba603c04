using System.Windows.Controls;

namespace ValsaNia.DiracPlugin.Windows;

/// <summary>The Dirac Live section of the music player card; its model is set by the card.</summary>
public partial class DiracPresetSelectionControl : UserControl
{
    public DiracPresetSelectionControl()
    {
        InitializeComponent();
    }
}
