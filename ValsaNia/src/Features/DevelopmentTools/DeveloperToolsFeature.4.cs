/*
 * Provides a named feature whose activation and deactivation do nothing and complete at once, so
 * switching it changes no state.
 */
using System.Threading.Tasks;

using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.DevelopmentTools
{
    internal class DeveloperToolsFeature : IFeature
    {
        public DeveloperToolsFeature()
        {
        }

        public string DisplayName => "Developer Tools";

        public Task ActivateAsync()
        {
            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            return Task.CompletedTask;
        }
    }
}
