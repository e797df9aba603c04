/*
 * Holds one entry of the customization list: a key, a display name and a visibility flag whose
 * setter goes through the base class's SetField.
 */
namespace ValsaNia.Controls.AudioComponents.ControlCard;

public class ListCustomizationItem : BaseViewModel
{
    private bool _isVisible;

    public string Key { get; }
    public string Name { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public ListCustomizationItem(string key, string name, bool isVisible)
    {
        Key = key;
        Name = name;
        IsVisible = isVisible;
    }
}
