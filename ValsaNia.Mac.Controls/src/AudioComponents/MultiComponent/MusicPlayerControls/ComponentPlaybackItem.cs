/*
 * Wraps one audio component and its playback capability as a bindable row with a display name, a
 * connection flag and status text. The name is fixed at construction, and the owning view model
 * refreshes the other two.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.MusicPlayerControls;

public sealed class ComponentPlaybackItem : BaseViewModel
{
    private bool _isConnected;
    /// <summary>
    /// Stays "Disconnected" until the owner first sets it.
    /// </summary>
    private string _statusText = "Disconnected";

    internal ComponentPlaybackItem(
        IAudioComponent component,
        IPlaybackControlCapability capability)
    {
        // Brand and model are joined by a space and trimmed. If both are empty the result is empty
        // and the Id is used. A brand "" with model "X" gives "X".
        var name = $"{component.Brand} {component.Model}".Trim();
        Name = string.IsNullOrEmpty(name)
            ? component.Id
            : name;
        Component = component;
        Capability = capability;
        IsConnected = component.Status
            == AudioComponentStatus.Connected;
    }

    public string Name { get; }

    public bool IsConnected
    {
        get => _isConnected;
        set => SetField(ref _isConnected, value);
    }

    public string StatusText
    {
        get => _statusText;
        internal set => SetField(ref _statusText, value);
    }

    internal IAudioComponent Component { get; }

    internal IPlaybackControlCapability Capability { get; }
}
