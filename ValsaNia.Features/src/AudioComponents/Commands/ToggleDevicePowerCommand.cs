using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.AudioComponents.Commands;

/// <summary>
/// Lifecycle command for toggling a device's power state. Not volume/input/transport control,
/// so it doesn't belong on <see cref="AudioControlAction"/>. The executor's
/// <c>TogglePowerAsync</c> handles it.
/// </summary>
internal sealed record ToggleDevicePowerCommand(IAudioComponent  Component,
                                                AudioComponentType Role) : IDynamicCommand
{
    /// <summary>
    /// Role and component id together keep one power command per device and role.
    /// </summary>
    public string Id => $"ToggleDevicePower:{Role}:{Component.Id}";
    public string DisplayName => "Toggle device power";
}
