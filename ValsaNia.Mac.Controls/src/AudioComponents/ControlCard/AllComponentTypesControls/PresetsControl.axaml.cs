using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

/// <summary>
/// Presets tile with a title, settings cog, and a loading or empty state when there are no
/// presets yet. Each preset renders as a card with the item's artwork on top and its number
/// and name below; tapping a card fires the play action for it.
/// </summary>
public partial class PresetsControl : UserControl
{
    public PresetsControl()
    {
        // Loads the AXAML tree; its bindings resolve by name at runtime against the DataContext,
        // because compiled bindings are off.
        InitializeComponent();
    }
}
