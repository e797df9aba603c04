/*
 * Collects IFavoriteDeviceAddInterceptor instances and returns them as an array.
 */
namespace ValsaNia.Contracts.Features.FavoriteDevices;

public interface IFavoriteDeviceAddInterceptorRegistry
{
    void Register(IFavoriteDeviceAddInterceptor interceptor);
    IFavoriteDeviceAddInterceptor[] GetInterceptors();
}
