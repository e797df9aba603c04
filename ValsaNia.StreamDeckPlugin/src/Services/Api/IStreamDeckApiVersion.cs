/*
 * Contract for one protocol version: answers a JSON request through the given operations and
 * builds event messages.
 */
using System.Threading.Tasks;

namespace ValsaNia.StreamDeckPlugin.Services.Api;

internal interface IStreamDeckApiVersion
{
    int Version { get; }

    Task<string> HandleMessageAsync(string jsonMessage, IStreamDeckProtocolOperations operations);

    string CreateEventMessage(
        StreamDeckProtocolEvent protocolEvent,
        object? payload = null,
        string? correlationId = null);
}
