using System.Threading.Tasks;
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.DevelopmentTools;

/// <summary>
/// Developer tools for debugging and testing.
/// </summary>
internal class DeveloperToolsFeature : IFeature
{
    /// <inheritdoc/>
    public string DisplayName => "Developer Tools";

    /// <inheritdoc/>
    public Task ActivateAsync()
    {
        // Activation has no work to do, so it completes synchronously with an already finished
        // task.
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task DeactivateAsync()
    {
        // Nothing was set up on activation, so there is nothing to undo.
        return Task.CompletedTask;
    }
}
