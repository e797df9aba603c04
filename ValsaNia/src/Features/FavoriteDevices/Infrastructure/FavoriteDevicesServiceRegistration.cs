/*
 * Registers the favorite-devices feature with the dependency injection container. The
 * settings-card and add-dialog view models are transient, so each resolve creates a new instance.
 * The favorites service and the add-interceptor registry are registered as singletons through the
 * plugin-forwarding helper.
 */
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Features.FavoriteDevices.Controls.Settings;
using ValsaNia.Features.FavoriteDevices.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.FavoriteDevices.Infrastructure;

internal class FavoriteDevicesServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddTransient<FavoriteDeviceSettingsCardViewModel>();
        services.AddTransient<SingleFavoriteDeviceSettingsCardViewModel>();
        services.AddTransient<AddFavoriteDeviceDialogViewModel>();
        services.AddSingletonWithPluginForwarding<IFavoriteDevicesService, FavoriteDevicesService>();
        services.AddSingletonWithPluginForwarding<IFavoriteDeviceAddInterceptorRegistry, FavoriteDeviceAddInterceptorRegistry>();
    }
}
