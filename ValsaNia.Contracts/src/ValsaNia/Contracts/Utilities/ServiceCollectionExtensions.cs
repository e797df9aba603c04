/*
 * Registers every concrete class in the given assemblies that is assignable to a base type as a
 * transient service. Both public overloads forward to one private method. The first passes no
 * registration type, so each class is registered under its own type. The second passes
 * TRegistrationType, and every class found is registered against it.
 */
namespace ValsaNia.Contracts.Utilities;

using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

public static class ServiceCollectionExtensions
{
    public static void AddTransientTypesAssignableTo<TServiceBase>(
        this IServiceCollection services,
        params Assembly[] assemblies)
        where TServiceBase : class
    {
        services.AddTransientTypesAssignableTo(
            typeof(TServiceBase),
            null,
            assemblies);
    }

    public static void AddTransientTypesAssignableTo<TServiceBase, TRegistrationType>(
        this IServiceCollection services,
        params Assembly[] assemblies)
        where TServiceBase : class
    {
        services.AddTransientTypesAssignableTo(
            typeof(TServiceBase),
            typeof(TRegistrationType),
            assemblies);
    }

    private static void AddTransientTypesAssignableTo(
        this IServiceCollection services,
        Type serviceBaseType,
        Type? serviceRegistrationType,
        Assembly[] assemblies)
    {
        foreach (var type in assemblies
            .GetTypesAssignableTo(serviceBaseType)
            .ToArray())
        {
            // With a registration type, each class adds another implementation of that one
            // service; for example, three matching classes give three registrations that all
            // resolve as IEnumerable of that service.
            if (serviceRegistrationType != null)
            {
                services.AddTransient(serviceRegistrationType, type);
            }
            else
            {
                services.AddTransient(type);
            }
        }
    }

    private static IEnumerable<Type> GetTypesAssignableTo(
        this IEnumerable<Assembly> assemblies,
        Type baseType)
    {
        // Interfaces and abstract classes are filtered out because they cannot be instantiated,
        // but the base type itself is included when it is concrete.
        return assemblies
            .SelectMany(assembly => assembly
                .GetTypes()
                .Where(t => t.IsAssignableTo(baseType)
                            && !t.IsInterface
                            && !t.IsAbstract));
    }
}
