namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

/// <summary>
/// Which side of a device link a component is playing on.
/// </summary>
public enum DeviceLinkRole
{
    /// <summary>
    /// The leader side of a link; the others are members.
    /// </summary>
    Leader,
    Member
}
