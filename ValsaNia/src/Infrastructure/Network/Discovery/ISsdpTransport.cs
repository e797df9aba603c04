/*
 * Contracts for creating an SSDP transport that feeds received datagrams to a callback and sends
 * search requests.
 */
namespace ValsaNia.Infrastructure.Network.Discovery
{
	internal interface ISsdpTransportFactory
	{
		ISsdpTransport Create();
	}

	internal interface ISsdpTransport : IAsyncDisposable
	{
		Task StartAsync(Func<SsdpDatagram, ValueTask> onDatagram, CancellationToken cancellationToken);

		Task SendSearchAsync(string searchTarget, int maximumWaitSeconds, CancellationToken cancellationToken);
	}
}
