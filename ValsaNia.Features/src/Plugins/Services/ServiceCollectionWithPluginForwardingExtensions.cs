using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Plugins.Services;

internal static class ServiceCollectionWithPluginForwardingExtensions
{
	/// <summary>
	/// Keeps a single forwarding list per collection, stored as a singleton instance so
	/// BuildPluginServiceProvider can get it back later.
	/// </summary>
	private static PluginForwardServiceCollection GetRegistrations(IServiceCollection services)
    {
		var registrations = services
			.LastOrDefault(item => item.ServiceType == typeof(PluginForwardServiceCollection))
			?.ImplementationInstance as PluginForwardServiceCollection;

		if (registrations is not null)
			return registrations;
		
		// The first forwarding call adds this list; without any forwarding call,
		// BuildPluginServiceProvider throws because the service is not registered.
		registrations = new PluginForwardServiceCollection();
		services.AddSingleton(registrations);
		return registrations;
	}
	
    /// <summary>
    /// Registers the service as a singleton and forwards it to the same singleton instance created
    /// in the application <see cref="IServiceProvider"/> when plugin services are materialized.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding<
		TService,
		[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TImplementation>(
        this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<TService, TImplementation>();
		GetRegistrations(services).Registrations.Add((pluginServices, applicationServiceProvider) =>
		{
			// A factory that resolves from the application provider, so plugins share the
			// application's instance instead of making their own.
			pluginServices.AddSingleton<TService>(_ => applicationServiceProvider.GetRequiredService<TService>());
		});

        return services;
    }

    /// <summary>
    /// Registers a singleton factory and forwards it to the same singleton instance created in the
    /// application <see cref="IServiceProvider"/> when plugin services are materialized.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding<TService>(
        this IServiceCollection services,
        Func<IServiceProvider, TService> factory)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(factory);

        services.AddSingleton(factory);
		GetRegistrations(services).Registrations.Add((pluginServices, applicationServiceProvider) =>
		{
			pluginServices.AddSingleton<TService>(_ => applicationServiceProvider.GetRequiredService<TService>());
		});
		
        return services;
    }

    /// <summary>
    /// Registers an existing singleton instance and forwards it to the same application instance
    /// when plugin services are materialized.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding<TService>(
        this IServiceCollection services,
        TService instance)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(instance);

        services.AddSingleton(instance);
		GetRegistrations(services).Registrations.Add((pluginServices, applicationServiceProvider) =>
		{
			pluginServices.AddSingleton<TService>(_ => applicationServiceProvider.GetRequiredService<TService>());
		});
		
        return services;
    }

    /// <summary>
    /// Registers an implementation by runtime types and forwards the service to the same singleton
    /// instance created in the application <see cref="IServiceProvider"/> when plugin services
    /// are materialized.
    /// </summary>
    /// <remarks>
    /// Use this when the service and implementation types are not known at compile time.
    /// </remarks>
    public static IServiceCollection AddSingletonWithPluginForwarding(
        this IServiceCollection services,
        Type serviceType,
        Type implementationType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);
        ArgumentNullException.ThrowIfNull(implementationType);
	    
        services.AddSingleton(serviceType, implementationType);
		GetRegistrations(services).Registrations.Add((pluginServices, applicationServiceProvider) =>
		{
			// Open generics cannot be resolved through a factory, so each plugin gets its own
			// registration and so its own instances.
			if (serviceType.IsGenericTypeDefinition)
			{
				pluginServices.AddSingleton(serviceType, implementationType);
				return;
			}

			pluginServices.AddSingleton(serviceType, _ => applicationServiceProvider.GetRequiredService(serviceType));
		});
		
	    return services;
    }

    /// <summary>
    /// Adds every forwarding registration to the plugin's service collection, so forwarded services
    /// resolve the same singleton instance already created in <paramref name="applicationServiceProvider"/>,
    /// then materializes the collection into its own service provider.
    /// </summary>
    public static IServiceProvider BuildPluginServiceProvider(
        this IServiceCollection pluginServices,
        IServiceProvider applicationServiceProvider)
    {
	    // Every plugin gets every forwarding registration, in the order they were added.
	    var registrations = applicationServiceProvider.GetRequiredService<PluginForwardServiceCollection>();
	    foreach (var registration in registrations.Registrations)
	    {
		    registration(pluginServices, applicationServiceProvider);
	    }
		
	    // The new provider does not fall back to the application provider; only forwarded services
	    // from it can be resolved.
	    return pluginServices.BuildServiceProvider();
    }
}

/// <summary>
/// Holds the delegates that copy forwarded services into each plugin's service collection.
/// </summary>
internal sealed class PluginForwardServiceCollection
{
	public List<Action<IServiceCollection, IServiceProvider>> Registrations = [];
}
