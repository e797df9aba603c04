namespace ValsaNia.HeosClient.Connection;

/// <summary>
/// High-level state of a HEOS connection.
/// </summary>
public enum HeosConnectionState
{
    /// <summary>No connection and no attempt in progress.</summary>
    Disconnected,
    /// <summary>An initial connection attempt is in progress.</summary>
    Connecting,
    /// <summary>The connection is up.</summary>
    Connected,
    /// <summary>The connection dropped and reconnection is in progress.</summary>
    Reconnecting
}
