/*
 * Exposes a shared static array of two machine-name strings.
 */
namespace ValsaNia.Features.DevelopmentTools.Services;

internal static class DevelopmentUtils
{
    public static readonly string[] DevMachineNames = ["PC-DEVUSER-AERO", "LAPTOP-DEVUSER"];
}
