/*
 * Supplies a feature labelled for developer tools whose activation and deactivation do nothing and
 * return an already completed task.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.DevelopmentTools;

internal class DeveloperToolsFeature : IFeature
{
    public string DisplayName => "Developer Tools";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;
}
