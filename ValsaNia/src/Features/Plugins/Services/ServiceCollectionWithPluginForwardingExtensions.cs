/*
 * Each overload registers a singleton in the application's collection and also appends a callback
 * to the static PluginForwardServiceCollection.Registrations. BuildPluginServiceProvider later
 * replays every stored callback against a plugin's own collection. Most callbacks add a singleton
 * whose factory resolves the service from the application provider, so plugins share the
 * application's instance instead of building their own. Forwarded registrations must therefore be
 * made before a plugin provider is built. Because the registrations are static, every plugin
 * provider built afterwards receives all of them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Plugins.Services;

/// <summary>
/// Helper class to register services that should be forwarded from the main app to plugins.
/// </summary>
internal static class ServiceCollectionWithPluginForwardingExtensions
{
    /// <summary>
    /// Register a service with implementation type that's forwarded to plugins.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding<TService, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TImplementation>(
        this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        ArgumentNullException.ThrowIfNull(services);

        // Registered by type so the application container constructs TImplementation. The
        // DynamicallyAccessedMembers attribute keeps its public constructors available when
        // trimming.
        services.AddSingleton(typeof(TService), typeof(TImplementation));
        PluginForwardServiceCollection.Registrations.Add((pluginServices, applicationServiceProvider) =>
        {
            // The lambda uses the application provider supplied at build time, so the plugin
            // container hands out the application's singleton rather than creating another
            // TImplementation.
            pluginServices.AddSingleton<TService>(_ => applicationServiceProvider.GetRequiredService<TService>());
        });
        return services;
    }

    /// <summary>
    /// Register a service with factory that's forwarded to plugins.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding<TService>(
        this IServiceCollection services,
        Func<IServiceProvider, TService> factory)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(factory);

        // The factory runs only in the application container, and plugins receive the object it
        // produced.
        services.AddSingleton(factory);
        PluginForwardServiceCollection.Registrations.Add((pluginServices, applicationServiceProvider) =>
        {
            pluginServices.AddSingleton<TService>(_ => applicationServiceProvider.GetRequiredService<TService>());
        });
        return services;
    }

    /// <summary>
    /// Register a service instance that's forwarded to plugins.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding<TService>(
        this IServiceCollection services,
        TService instance)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(instance);

        services.AddSingleton<TService>(instance);
        PluginForwardServiceCollection.Registrations.Add((pluginServices, applicationServiceProvider) =>
        {
            pluginServices.AddSingleton<TService>(_ => applicationServiceProvider.GetRequiredService<TService>());
        });
        return services;
    }

    /// <summary>
    /// Register a service type that's forwarded to plugins.
    /// </summary>
    public static IServiceCollection AddSingletonWithPluginForwarding(
        this IServiceCollection services,
        Type serviceType,
        Type implementationType)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceType);
        ArgumentNullException.ThrowIfNull(implementationType);

        services.AddSingleton(serviceType, implementationType);
        PluginForwardServiceCollection.Registrations.Add((pluginServices, applicationServiceProvider) =>
        {
            // A factory delegate cannot serve an open generic definition. The plugin container
            // therefore gets its own type mapping here, and its closed generic instances are
            // created separately from the application's.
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
    /// Build a service provider that forwards the registered plugin forwarded services.
    /// </summary>
    public static IServiceProvider BuildPluginServiceProvider(
        this IServiceCollection pluginServices,
        IServiceProvider applicationServiceProvider)
    {
        // Callbacks run in the order they were added, and each adds descriptors to pluginServices.
        foreach (var registration in PluginForwardServiceCollection.Registrations)
        {
            registration(pluginServices, applicationServiceProvider);
        }

        // Forwarded descriptors come after any already in pluginServices. For the same service
        // type, the last one added wins single-service resolution.
        return pluginServices.BuildServiceProvider();
    }
}
