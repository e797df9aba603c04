/*
 * Collects favorite-device add interceptors in registration order and guards the list with a lock,
 * so registrations and reads from different threads do not interleave.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.FavoriteDevices;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopFavoriteInterceptors : IFavoriteDeviceAddInterceptorRegistry
{
    private readonly List<IFavoriteDeviceAddInterceptor> _interceptors = [];

    public void Register(IFavoriteDeviceAddInterceptor interceptor)
    {
        lock (_interceptors) _interceptors.Add(interceptor);
    }

    public IFavoriteDeviceAddInterceptor[] GetInterceptors()
    {
        // Returns a copy taken under the lock, so callers can iterate over it while other
        // interceptors are registered.
        lock (_interceptors) return _interceptors.ToArray();
    }
}
