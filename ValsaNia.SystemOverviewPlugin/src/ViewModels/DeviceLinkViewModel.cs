using System.Collections.Generic;
using System.Linq;
using ValsaNia.Presentation;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
///     A device-level technology link (Spotify, Chromecast, DenonHEOS, …) shown in the connections
///     list and the connection inspector, alongside the physical RCA/HDMI/USB audio connections.
///     Not port-level, so it has no port/audio-flow diagram of its own.
/// </summary>
public sealed class DeviceLinkViewModel : BaseViewModel, IConnectionInspectorViewModel
{
    private bool _isSelected;
    private string _sourceDeviceName = "Unknown device";
    private string _targetDeviceName = "Unknown device";

    public DeviceLinkViewModel(string leaderDeviceId, string memberDeviceId, string technologyName)
    {
        LeaderDeviceId = leaderDeviceId;
        MemberDeviceId = memberDeviceId;
        TechnologyName = technologyName;
        // Ordinal order of the two ids picks the layout: ("b","a") and ("a","b") both give
        // "tech|a|b". The technology name stays first, so the same pair linked by two technologies
        // gives two keys.
        Key = string.CompareOrdinal(leaderDeviceId, memberDeviceId) <= 0
            ? $"{technologyName}|{leaderDeviceId}|{memberDeviceId}"
            : $"{technologyName}|{memberDeviceId}|{leaderDeviceId}";
    }

    public string LeaderDeviceId { get; }

    public string MemberDeviceId { get; }

    public string TechnologyName { get; }

    /// <summary>
    ///     Canonical (order-independent) identity for this link, so the same leader/member
    ///     pair discovered from either direction dedupes to a single entry.
    /// </summary>
    public string Key { get; }

    public string TypeDisplayName => TechnologyName;

    /// <summary>
    /// Always active with no reason, because a device link has no audio-flow state of its own.
    /// </summary>
    public bool IsActive => true;

    public string StatusText => "Linked";

    public string SourceRoleLabel => "Leader";

    public string TargetRoleLabel => "Member";

    public string SourcePortName => $"Linked via {TechnologyName}";

    public string TargetPortName => $"Linked via {TechnologyName}";

    public string? ActiveReason => null;

    public bool HasActiveReason => false;

    public string SourceDeviceName
    {
        get => _sourceDeviceName;
        private set => SetField(ref _sourceDeviceName, value);
    }

    public string TargetDeviceName
    {
        get => _targetDeviceName;
        private set => SetField(ref _targetDeviceName, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// Same fallback as connections: an unknown device shows its raw id.
    /// </summary>
    public void UpdateEndpointDetails(IReadOnlyList<DeviceNodeViewModel> nodes)
    {
        SourceDeviceName = nodes.FirstOrDefault(n => n.DeviceId == LeaderDeviceId)?.DeviceName ?? LeaderDeviceId;
        TargetDeviceName = nodes.FirstOrDefault(n => n.DeviceId == MemberDeviceId)?.DeviceName ?? MemberDeviceId;
    }
}
