using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Contracts.Features.ConnectionManagement;

/// <summary>
/// View-layer seam for component connection-recovery overlays.
/// The Avalonia UI registers an implementation (<c>ConnectionRecoveryPanelService</c>);
/// headless hosts (and the Hotkeys plugin's shortcut cleanup) resolve this interface
/// optionally and no-op when nothing is registered.
/// </summary>
public interface IConnectionRecoveryPresentation
{
    /// <summary>Pins/refreshes a recovery overlay above <paramref name="component"/>; auto-closes once the component is reachable again.</summary>
    void ShowRecovery(IAudioComponent component, ConnectionRecoveryState state);

    /// <summary>Closes the recovery overlay for a component by id (no-op if none is open).</summary>
    void ClearRecovery(string componentId);

    /// <summary>Shows the device address-change notice; completes once it is dismissed.</summary>
    Task ShowAddressChangesAsync(IReadOnlyCollection<DeviceIpAddressChange> changes);
}
