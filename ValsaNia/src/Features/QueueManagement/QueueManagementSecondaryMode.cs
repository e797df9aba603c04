using ValsaNia.Features.QueueManagement.Controls;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using System;
using System.Windows;

namespace ValsaNia.Features.QueueManagement
{
    /// <summary>
    /// Secondary application mode for managing queues.
    /// </summary>
    sealed class QueueManagementSecondaryMode : ISecondaryApplicationMode
    {
        public string Id => "queue-management";

        public string DisplayName => "Queue Management";

        // Three stacked-bar lines pointing right into a "play" triangle.
        public string IconPathData =>
            "M2,3 L11,3 M2,7 L11,7 M2,11 L11,11 M13,9 L13,14 L16,11.5 Z";

        /// <summary>
        /// Sort key among secondary modes; other modes' values decide where this one appears.
        /// </summary>
        public int Order => 10;

        /// <summary>
        /// Each call builds a new control, so every opening of the mode gets fresh content from the
        /// given services.
        /// </summary>
        public UIElement CreateContent(IServiceProvider services) =>
            new QueueManagementControl(services);

        /// <summary>
        /// Always true, so this mode is available to everyone.
        /// </summary>
        public bool IsEntitled => true;
    }
}
