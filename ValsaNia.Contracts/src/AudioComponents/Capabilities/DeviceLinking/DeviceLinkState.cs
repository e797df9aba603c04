/*
 * Describes which components form a device link and which one leads.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

    public sealed record DeviceLinkState(IReadOnlyList<DeviceLinkMember> Members)
    {
        /// <summary>
        /// A single member with the Leader role, so IsLinked is false.
        /// </summary>
        public static DeviceLinkState Unlinked(string componentId) =>
            new(new DeviceLinkMember[] { new DeviceLinkMember(componentId, DeviceLinkRole.Leader) });

        public bool IsLinked => Members.Count > 1;

        /// <summary>
        /// Null when no member is Leader; with several, the first wins.
        /// </summary>
        public DeviceLinkMember? Leader => Members.FirstOrDefault(m => m.Role == DeviceLinkRole.Leader);
    }
