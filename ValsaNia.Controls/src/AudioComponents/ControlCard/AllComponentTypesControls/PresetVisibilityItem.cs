/*
 * Holds one preset's number, name and visibility flag. Only the flag can change after
 * construction, and each change goes through SetField.
 */
namespace ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

public class PresetVisibilityItem : BaseViewModel
{
    private bool isVisible;

    public PresetVisibilityItem(int number, string name, bool isVisible)
    {
        Number = number;
        Name = name;
        IsVisible = isVisible;
    }

    public int Number { get; }

    public string Name { get; }

    public bool IsVisible
    {
        get => isVisible;
        set => SetField(ref isVisible, value);
    }
}
