/*
 * Holds the display state for one audio component that supports power control: a name, a power
 * label, an on flag and a connected flag, each set through SetField. It also keeps the component
 * and its power capability, which the panel view model uses to look items up and send commands.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

public sealed class ComponentPowerItem : BaseViewModel
{
    private string _powerText = "--";
    private bool _isOn;
    private bool _isConnected;

    public string Name { get; }

    public string PowerText
    {
        get => _powerText;
        set => SetField(ref _powerText, value);
    }

    public bool IsOn
    {
        get => _isOn;
        set => SetField(ref _isOn, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        set => SetField(ref _isConnected, value);
    }

    internal IAudioComponent Component { get; }
    internal IPowerControlCapability Capability { get; }

    internal ComponentPowerItem(IAudioComponent component, IPowerControlCapability capability)
    {
        // Brand and model are joined and trimmed, so Brand "" and Model "X" give "X". If both are
        // empty the result is empty, and the component Id is used instead.
        var name = $"{component.Brand} {component.Model}".Trim();
        Name = string.IsNullOrEmpty(name) ? component.Id : name;
        Component = component;
        Capability = capability;
        // This is only the status at construction time. The panel view model updates it later when
        // status notifications arrive.
        IsConnected = component.Status == AudioComponentStatus.Connected;
    }
}
