namespace ValsaNia.Features.QueueManagement;

using System;
using System.Windows;
using Contracts.Features.ApplicationFeatures;
using Controls;

/// <summary>
/// Secondary-mode adapter registering Queue Management as an application mode.
/// </summary>
internal sealed class QueueManagementSecondaryMode : ISecondaryApplicationMode
{
    /// <summary>
    /// Stable primary key under which modes are activated.
    /// </summary>
    public string Id { get; } = "queue-management";
    /// <summary>
    /// Display name shown to the user.
    /// </summary>
    public string DisplayName { get; } = "Queue Management";
    /// <summary>
    /// Path geometry for the mode's icon.
    /// </summary>
    public string IconPathData { get; } =
        "M2,3 L11,3 M2,7 L11,7 M2,11 L11,11 M13,9 L13,14 L16,11.5 Z";
    /// <summary>
    /// Ordering position among the modes.
    /// </summary>
    public int Order { get; } = 10;
    /// <summary>
    /// Creates the feature's content.
    /// </summary>
    /// <param name="services">The application service provider.</param>
    public UIElement CreateContent(IServiceProvider services) =>
        new QueueManagementControl(services);
    /// <summary>
    /// Whether the caller is entitled to use the feature.
    /// </summary>
    public bool IsEntitled => true;
}
