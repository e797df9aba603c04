/*
 * Exposes two flags: running in development, and being a beta or alpha build.
 */
namespace ValsaNia.Features.DevelopmentTools.Services
{
    internal interface IDevelopmentEnvironmentService
    {
        bool IsRunningInDevelopmentEnvironment { get; }
        bool IsBetaOrAlphaBuild { get; }
    }
}
