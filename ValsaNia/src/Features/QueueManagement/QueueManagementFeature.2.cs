/*
 * Registers a feature named Queue Management whose activation and deactivation finish at once
 * without doing any work.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.QueueManagement;

class QueueManagementFeature : IFeature
{
    public string DisplayName => "Queue Management";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;
}
