/*
 * Pairs a component Id with the role it holds in a device link.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;

    public sealed record DeviceLinkMember(
        string ComponentId,
        DeviceLinkRole Role);
