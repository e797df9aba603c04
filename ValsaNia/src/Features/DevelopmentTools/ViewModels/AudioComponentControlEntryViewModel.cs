using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.ControlCard;
using System.Collections.ObjectModel;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// ViewModel representing a single UI control registered to an audio component.
/// </summary>
public class AudioComponentControlEntryViewModel : BaseViewModel
{
    private readonly AudioComponentCardControlEntry _entry;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public AudioComponentControlEntryViewModel(
        AudioComponentCardControlEntry entry,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _entry = entry;
        _capabilitiesProvider = capabilitiesProvider;
        Properties = new ObservableCollection<PropertyViewModel>();

        // The rows are built once, here. Later changes to the entry or to its capabilities are not
        // reflected in Properties.
        PopulateProperties();
    }

    /// <summary>Gets the control key/name.</summary>
    public string ControlKey => _entry.ControlKey;

    /// <summary>Gets the component type that triggers this control.</summary>
    public string ComponentType => _entry.ComponentType.ToString();

    /// <summary>Gets the sorting weight for display order.</summary>
    public int Weight => _entry.Weight;

    /// <summary>Gets the display-friendly combined view.</summary>
    public string DisplayName => $"{ControlKey} ({ComponentType})";

    /// <summary>Gets all detailed properties for this control entry.</summary>
    public ObservableCollection<PropertyViewModel> Properties { get; }

    /// <summary>Gets the component ID.</summary>
    public string ComponentId => _entry.Component.Id;

    /// <summary>Gets the component brand.</summary>
    public string ComponentBrand => _entry.Component.Brand;

    /// <summary>Gets the component model.</summary>
    public string ComponentModel => _entry.Component.Model;

    /// <summary>Gets the component status.</summary>
    public string ComponentStatus => _entry.Component.Status.ToString();

    /// <summary>Gets whether the component has settings.</summary>
    public bool HasSettings => _entry.Component.HasSettings;

    /// <summary>Gets the capability counts for this component.</summary>
    public int CapabilityCount => _capabilitiesProvider.GetCapabilitiesFor(_entry.Component).Length;

    /// <summary>Gets a comma-separated list of capabilities.</summary>
    public string Capabilities => string.Join(", ",
        _capabilitiesProvider.GetCapabilitiesFor(_entry.Component).Select(c => c.GetType().Name));

    /// <summary>Gets the ViewModelFactory function type.</summary>
    public string ViewModelFactoryType => GetFactoryTypeName(_entry.ViewModelFactory);

    /// <summary>Gets the ControlFactory function type.</summary>
    public string ControlFactoryType => GetFactoryTypeName(_entry.ControlFactory);

    // === Private helpers ===

    private void PopulateProperties()
    {
        // Control Registration Info
        Properties.Add(new PropertyViewModel("Control Key", ControlKey));
        Properties.Add(new PropertyViewModel("Component Type", ComponentType));
        Properties.Add(new PropertyViewModel("Weight", Weight.ToString()));

        // Component Info
        Properties.Add(new PropertyViewModel { IsSeparator = true, Name = "Component Information" });
        Properties.Add(new PropertyViewModel("Component ID", ComponentId));
        Properties.Add(new PropertyViewModel("Brand", ComponentBrand));
        Properties.Add(new PropertyViewModel("Model", ComponentModel));
        Properties.Add(new PropertyViewModel("Status", ComponentStatus));
        Properties.Add(new PropertyViewModel("Has Settings", HasSettings.ToString()));

        // Capabilities
        Properties.Add(new PropertyViewModel { IsSeparator = true, Name = "Capabilities" });
        Properties.Add(new PropertyViewModel("Capability Count", CapabilityCount.ToString()));
        // Each capability gets one row, named after its runtime type and indented with a bullet.
        // Its value is the first three readable properties.
        foreach (var cap in _capabilitiesProvider.GetCapabilitiesFor(_entry.Component))
        {
            var capName = cap.GetType().Name;
            Properties.Add(new PropertyViewModel($"  • {capName}", GetCapabilityDetails(cap)));
        }

        // Factory Information
        Properties.Add(new PropertyViewModel { IsSeparator = true, Name = "Factory Information" });
        Properties.Add(new PropertyViewModel("ViewModel Factory", ViewModelFactoryType));
        Properties.Add(new PropertyViewModel("Control Factory", ControlFactoryType));
    }

    /// <summary>
    /// Gets a concise representation of a delegate factory.
    /// </summary>
    private static string GetFactoryTypeName(Delegate? factory)
    {
        // A missing factory shows as "(null)" instead of throwing, so one incomplete registration
        // does not break the whole panel.
        if (factory == null)
            return "(null)";

        try
        {
            // This reports what the factory produces, taken from the return type of its target
            // method, not the delegate's own type. If reading the method throws, the delegate's
            // type name is used instead.
            var returnType = factory.Method.ReturnType;
            return returnType.Name;
        }
        catch
        {
            return factory.GetType().Name;
        }
    }

    /// <summary>
    /// Gets detailed information about a capability instance.
    /// </summary>
    private static string GetCapabilityDetails(object capability)
    {
        try
        {
            // Indexers are excluded because GetValue with no index arguments would throw for them.
            // The three properties are taken in reflection order, which is not guaranteed to be
            // stable.
            var props = capability.GetType()
                .GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Take(3)
                .Select(p =>
                {
                    // A getter that throws is reported per property as "(error)", so the other
                    // values can still be shown.
                    try
                    {
                        var value = p.GetValue(capability);
                        return $"{p.Name}={value}";
                    }
                    catch
                    {
                        return $"{p.Name}=(error)";
                    }
                })
                .ToArray();

            return props.Length > 0
                ? string.Join(", ", props)
                : "(no properties)";
        }
        catch
        {
            // If reflection itself fails, the whole capability collapses into one placeholder
            // text.
            return "(unable to inspect)";
        }
    }
}
