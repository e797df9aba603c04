using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.DevelopmentTools;

/// <summary>
/// Feature that provides access to developer tools and utilities.
/// </summary>
internal sealed class DeveloperToolsFeature : IFeature
{
    /// <inheritdoc />
    public string DisplayName => "Developer Tools";

    /// <inheritdoc />
    public Task ActivateAsync()
    {
        // Developer tools feature doesn't need special activation
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeactivateAsync()
    {
        // No cleanup needed
        return Task.CompletedTask;
    }
}
