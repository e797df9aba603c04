using ValsaNia.Controls;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// ViewModel representing a single property in the detail panel.
/// </summary>
public class PropertyViewModel
{
    /// <summary>Gets or sets the property name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the property value.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>Gets or sets whether this is a section separator.</summary>
    public bool IsSeparator { get; set; }

    /// <summary>
    /// This parameterless constructor lets separator rows be built with object initializers,
    /// keeping Value empty.
    /// </summary>
    public PropertyViewModel()
    {
    }

    /// <summary>
    /// A null value from a caller passes straight through and replaces the empty-string default.
    /// </summary>
    public PropertyViewModel(string name, string value)
    {
        Name = name;
        Value = value;
    }
}
