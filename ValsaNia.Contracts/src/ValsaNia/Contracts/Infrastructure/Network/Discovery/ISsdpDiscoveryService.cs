/*
 * Runs an SSDP search described by the request and returns the responses as a read-only list,
 * cancellable through an optional token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Infrastructure.Network.Discovery;

public interface ISsdpDiscoveryService
{
    Task<IReadOnlyList<SsdpResponse>> SearchAsync(SsdpSearchRequest request, CancellationToken cancellationToken = default);
}
