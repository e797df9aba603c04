/*
 * Holds one list entry's fixed key and display name, plus a visibility flag that is written
 * through the base SetField helper.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Thickness = Avalonia.Thickness;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public class ListCustomizationItem : BaseViewModel
{
    public string Key { get; }
    public string Name { get; }            // display name
    private bool _isVisible;
    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public ListCustomizationItem(string key, string name, bool isVisible)
    {
        // IsVisible is assigned through its property, so the initial value also passes through
        // SetField.
        Key = key; Name = name; IsVisible = isVisible;
    }
}
