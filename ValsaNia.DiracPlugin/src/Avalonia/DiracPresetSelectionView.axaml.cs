/*
 * Code-behind for the preset selector card, which only loads its markup.
 */
using Avalonia.Controls;

namespace ValsaNia.DiracPlugin.Avalonia;

public partial class DiracPresetSelectionView : UserControl
{
    public DiracPresetSelectionView()
    {
        InitializeComponent();
    }
}
