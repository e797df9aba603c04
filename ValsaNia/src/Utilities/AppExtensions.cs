/*
 * Extension that returns the App's service provider, throwing when the current Application is not
 * the App type.
 */
namespace ValsaNia.Utilities;

using System;
using System.Windows;

internal static class AppExtensions
{
    public static IServiceProvider GetServiceProvider(this Application app)
    {
        if (app is App actualApp)
        {
            return actualApp.Services.Value;
        }

        throw new InvalidOperationException("Application is not of type App.");
    }
}
