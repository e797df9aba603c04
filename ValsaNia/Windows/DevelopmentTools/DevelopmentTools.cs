using ValsaNia.Contracts.Features.DevelopmentTools;

namespace ValsaNia.Features.DevelopmentTools.Services;

/// <summary>
/// The Windows program's IDevelopmentTools (named by DevelopmentToolsServiceRegistration): like
/// DevelopmentEnvironmentService it reports no development environment; the overrides are only stored.
/// </summary>
internal sealed class DevelopmentTools : IDevelopmentTools
{
    public bool IsRunningInDevelopmentEnvironment => false;
    public string[] DiracProfileNameOverrides { get; set; } = [];
    public string BackendUrlOverride { get; set; } = "";
}
