/*
 * Keeps a list of add interceptors behind a lock. Reads return a copied array, so callers can loop
 * over it while other threads keep registering.
 */
using ValsaNia.Contracts.Features.FavoriteDevices;

namespace ValsaNia.Features.FavoriteDevices.Services;

internal class FavoriteDeviceAddInterceptorRegistry : IFavoriteDeviceAddInterceptorRegistry
{
    private readonly List<IFavoriteDeviceAddInterceptor> _interceptors = [];

    public void Register(IFavoriteDeviceAddInterceptor interceptor)
    {
        lock (_interceptors)
        {
            _interceptors.Add(interceptor);
        }
    }

    public IFavoriteDeviceAddInterceptor[] GetInterceptors()
    {
        lock (_interceptors)
        {
            return [.. _interceptors];
        }
    }
}
