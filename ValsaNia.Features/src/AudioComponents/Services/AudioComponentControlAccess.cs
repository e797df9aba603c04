/*
 * Decides whether a component may be controlled or selected by combining the licence entitlement
 * with every registered guard. It also exposes two flags that turn on when any guard asks for
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Licensing;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class AudioComponentControlAccess(
    IDeviceControlEntitlementService entitlements,
    IEnumerable<IAudioComponentControlGuard> guards)
{
    /// <summary>
    /// Guards are enumerated once, at construction.
    /// </summary>
    private readonly IAudioComponentControlGuard[] _guards = guards.ToArray();

    /// <summary>
    /// With no guards, All is true and the entitlement alone decides.
    /// </summary>
    public bool CanControl(string id) => entitlements.CanControl(id) && _guards.All(guard => guard.CanControl(id));

    public bool CanSelect(AudioComponentRegistration registration) =>
        CanControl(registration.Id) && _guards.All(guard => guard.CanSelect(registration));

    public bool EnforceMinimumVolumeStep => _guards.Any(guard => guard.EnforceMinimumVolumeStep);

    public bool RequiresKnownPlaybackState => _guards.Any(guard => guard.RequiresKnownPlaybackState);
}
