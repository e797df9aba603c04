/*
 * Executes one named protocol operation against a parsed WebSocket request and returns its
 * response.
 */
using System.Threading.Tasks;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin.Services.Api;

internal interface IStreamDeckProtocolOperations
{
    Task<StreamDeckProtocolResponse> ExecuteAsync(
        StreamDeckProtocolOperation operation,
        WebSocketMessage request);
}
