using System.Net.WebSockets;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// One connected Stream Deck plug-in. PluginVersion comes from the pluginVersion query value of
/// the connection address; ApiVersion follows the version of its latest request.
/// </summary>
internal sealed class StreamDeckClientConnection(string id, string? pluginVersion, WebSocket socket)
{
    public string Id { get; } = id;
    public string? PluginVersion { get; } = pluginVersion;
    public int ApiVersion { get; set; } = 1;
    internal WebSocket Socket { get; } = socket;
    internal SemaphoreSlim SendLock { get; } = new(1, 1);
}
