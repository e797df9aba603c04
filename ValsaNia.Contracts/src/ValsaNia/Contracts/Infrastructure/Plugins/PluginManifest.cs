/*
 * Mutable plugin metadata that defaults to an empty name and publisher, enabled, and no supported
 * platforms.
 */
namespace ValsaNia.Contracts.Infrastructure.Plugins;

public class PluginManifest
{
    public string Name { get; set; } = string.Empty;

    public string Publisher { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public ApplicationPlatform[] SupportedPlatforms { get; set; } = [];
}
