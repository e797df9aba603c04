/*
 * SSDP search parameters: target, discovery duration, and a maximum wait that defaults to three
 * seconds.
 */
namespace ValsaNia.Contracts.Infrastructure.Network.Discovery;

public sealed record SsdpSearchRequest(
    string SearchTarget,
    TimeSpan DiscoveryTime,
    int MaximumWaitSeconds = 3);
