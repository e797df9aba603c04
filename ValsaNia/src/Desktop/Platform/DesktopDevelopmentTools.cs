/*
 * Reports that the desktop host never runs in a development environment, and keeps override slots
 * that start out null and can be set.
 */
using ValsaNia.Contracts.Features.DevelopmentTools;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopDevelopmentTools : IDevelopmentTools
{
    public bool IsRunningInDevelopmentEnvironment => false;
    public string[]? DiracProfileNameOverrides { get; set; }
    public string? BackendUrlOverride { get; set; }
}
