using ValsaNia.StreamDeckPlugin.Services.Api;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Handles WebSocket messages from Stream Deck plugins and generates responses.
/// </summary>
internal interface IStreamDeckMessageHandler
{
    /// <summary>
    /// Handle an incoming JSON message and return a JSON response.
    /// </summary>
    /// <param name="jsonMessage">JSON request message as string.</param>
    /// <returns>JSON response message as string.</returns>
    System.Threading.Tasks.Task<string> HandleMessageAsync(string jsonMessage);

    /// <summary>
    /// Get current device list as JSON response message.
    /// </summary>
    /// <returns>Device list response.</returns>
    System.Threading.Tasks.Task<string> GetDeviceListMessageAsync(int apiVersion = 1);

    /// <summary>
    /// Get current preset list as JSON response message.
    /// </summary>
    /// <returns>Preset list response.</returns>
    System.Threading.Tasks.Task<string> GetPresetsListMessageAsync(string? correlationId = null, int apiVersion = 1);

    /// <summary>
    /// Get the serialized capability catalog (actions.list.v2) from AudioControlCenter.
    /// </summary>
    /// <param name="apiVersion">Stream Deck API version used for the versioned envelope.</param>
    /// <param name="correlationId">Optional correlation ID echoed back to the caller.</param>
    /// <returns>Serialized JSON capability catalog.</returns>
    System.Threading.Tasks.Task<string> GetActionsListMessageAsync(int apiVersion = 1, string? correlationId = null);

    /// <summary>
    /// Reads the API version a raw request asks for, so the matching versioned handler can answer
    /// it.
    /// </summary>
    int GetRequestedApiVersion(string jsonMessage);

    /// <summary>
    /// Builds an unsolicited event envelope for the given API version; the correlation ID is only
    /// echoed when supplied.
    /// </summary>
    string CreateEventMessage(
        int apiVersion,
        StreamDeckProtocolEvent protocolEvent,
        object? payload = null,
        string? correlationId = null);
}
