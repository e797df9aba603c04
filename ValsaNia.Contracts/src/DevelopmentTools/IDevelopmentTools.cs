namespace ValsaNia.Contracts.Features.DevelopmentTools;

/// <summary>
/// Extension point for development-only tooling that is activated by the host app when
/// it detects a development/debug run (e.g. the IDE-launched build).
/// </summary>
public interface IDevelopmentTools
{
    /// <summary>True when the host detected a development/debug run; callers use this to gate developer-only controls.</summary>
    bool IsRunningInDevelopmentEnvironment { get; }

    /// <summary>Optional DiracPro preset-name overrides. Empty/null = no overrides. Development runs only.</summary>
    string[] DiracProfileNameOverrides { get; set; }

    /// <summary>Optional backend URL override the licensing service uses for live calls. Empty/null = real service. Development runs only.</summary>
    string BackendUrlOverride { get; set; }
}
