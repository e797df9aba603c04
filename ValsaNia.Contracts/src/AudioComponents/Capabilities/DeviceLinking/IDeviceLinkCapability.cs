namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

/// <summary>
/// Links components that play together, as a multi-room group or a stereo pair.
/// </summary>
public interface IDeviceLinkCapability : ICapability
{
    /// <summary>The protocol's own name for a link, such as a group or a pair.</summary>
    string LinkTechnologyName { get; }

    /// <summary>
    /// Reads the current links of this component.
    /// </summary>
    Task<DeviceLinkState> GetLinkStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks this component to play together with <paramref name="peerComponentId"/>. The
    /// request goes to this component: it initiates the link.
    /// </summary>
    Task<OperationResult> LinkToAsync(string peerComponentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the link with the given peer and reports whether it succeeded.
    /// </summary>
    Task<OperationResult> UnlinkFromAsync(string peerComponentId, CancellationToken cancellationToken = default);
}
