/*
 * Names the two host platforms the application distinguishes, Windows and Mac.
 */
namespace ValsaNia.Contracts.Infrastructure.Plugins;

public enum ApplicationPlatform
{
    Windows,
    Mac
}
