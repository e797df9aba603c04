/*
 * Declares the read-only detail an edge inspector exposes: the connection's type name, active flag
 * and status text, a role label, device and port name for each end, and an active reason with its
 * presence flag.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>Read-only detail exposed by an edge's inspector.</summary>
public interface IConnectionInspectorViewModel
{
    string TypeDisplayName { get; }

    bool IsActive { get; }

    string StatusText { get; }

    string SourceRoleLabel { get; }

    string SourceDeviceName { get; }

    string SourcePortName { get; }

    string TargetRoleLabel { get; }

    string TargetDeviceName { get; }

    string TargetPortName { get; }

    string ActiveReason { get; }

    bool HasActiveReason { get; }
}
