using System.Threading.Tasks;

namespace ValsaNia.Features.QueueManagement
{
    /// <summary>
    /// Main entry point for the Queue Management feature.
    /// </summary>
    class QueueManagementFeature : Contracts.Features.IFeature
    {
        public string DisplayName => "Queue Management";

        /// <summary>
        /// Activation has no setup work, so it returns an already completed task and callers
        /// awaiting it continue synchronously.
        /// </summary>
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
