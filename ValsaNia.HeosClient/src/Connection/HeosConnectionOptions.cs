namespace ValsaNia.HeosClient.Connection;

/// <summary>
/// Settings of one HEOS CLI connection.
/// </summary>
public class HeosConnectionOptions
{
    /// <summary>TCP port of the player's CLI.</summary>
    public int Port { get; set; } = 1255;

    /// <summary>How long a command waits for its response.</summary>
    public int CommandTimeoutMs { get; set; } = 5000;

    /// <summary>Interval of system/heart_beat while connected; 0 sends none.</summary>
    public int HeartbeatIntervalMs { get; set; } = 30000;
}

/// <summary>
/// Raised by <see cref="Heos.ConnectionStateChanged"/>; Error is set when a connection was lost.
/// </summary>
public class HeasConnectionStateChangeEventArgs(HeosConnectionState state, Exception? error = null) : EventArgs
{
    public HeosConnectionState State { get; } = state;

    public Exception? Error { get; } = error;
}
