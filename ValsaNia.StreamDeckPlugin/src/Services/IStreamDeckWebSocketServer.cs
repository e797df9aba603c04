using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.StreamDeckPlugin.Services.Api;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Interface for WebSocket server that accepts Stream Deck plugin connections.
/// </summary>
internal interface IStreamDeckWebSocketServer : System.IDisposable
{
    /// <summary>
    /// Start the WebSocket server and begin accepting connections.
    /// </summary>
    Task StartAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Change the port and immediately restart the server when it is already running.
    /// </summary>
    int Port { get; set; }

    /// <summary>
    /// Event raised when a new Stream Deck client connects.
    /// </summary>
    event EventHandler? ClientConnected;

    /// <summary>
    /// Event raised when a Stream Deck client disconnects.
    /// </summary>
    event EventHandler? ClientDisconnected;

    /// <summary>
    /// Event raised when the server transitions between running, stopped, or failed states.
    /// </summary>
    event EventHandler? StatusChanged;

    /// <summary>
    /// Get the number of currently connected Stream Deck clients.
    /// </summary>
    int ConnectedClientCount { get; }

    /// <summary>
    /// Gets connected Stream Deck clients.
    /// </summary>
    IReadOnlyList<StreamDeckClientConnection> ConnectedClients { get; }

    /// <summary>
    /// Whether the server is currently running and accepting connections.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// The most recent listener startup failure, or <see langword="null"/> when the server is running or stopped normally.
    /// </summary>
    StreamDeckListenerFailure? LastStartFailure { get; }

    /// <summary>
    /// Send a message to all connected clients.
    /// </summary>
    /// <param name="protocolEvent">Event to broadcast.</param>
    /// <param name="payload">Optional event payload.</param>
    Task BroadcastAsync(StreamDeckProtocolEvent protocolEvent, object? payload = null);

    /// <summary>
    /// Stop the WebSocket server and close all connections.
    /// </summary>
    Task StopAsync();
}
