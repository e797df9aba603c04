using System.Net.Sockets;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Lets one copy of the app own the data folder. The owner holds an exclusive lock file and
/// listens on a local socket in the same folder; a second launch connects to that socket to ask
/// the owner to show its window.
/// </summary>
internal sealed class SingleInstanceCoordinator(string dataDirectory) : IDisposable
{
    private readonly string lockPath = Path.Combine(dataDirectory, "instance.lock");
    private readonly string socketPath = Path.Combine(dataDirectory, "instance.sock");
    private FileStream? lockFile;
    private Socket? listener;
    private bool disposed;

    /// <summary>
    /// Raised on a background thread each time another launch asks for activation.
    /// </summary>
    public event Action? ActivationRequested;

    /// <summary>
    /// Returns false when another running copy holds the lock.
    /// </summary>
    public bool TryAcquire()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        try
        {
            lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return false;
        }

        // The lock is ours, so a socket file left by a copy that crashed is stale.
        File.Delete(socketPath);
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen(4);
        _ = AcceptAsync(listener);
        return true;
    }

    private async Task AcceptAsync(Socket socket)
    {
        while (!disposed)
        {
            try
            {
                using var client = await socket.AcceptAsync();
                var buffer = new byte[1];
                if (await client.ReceiveAsync(buffer) == 1) ActivationRequested?.Invoke();
            }
            catch (Exception) when (disposed) { return; }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Asks the running copy to activate its window. Throws when it cannot be reached in time.
    /// </summary>
    public async Task ActivateExistingAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), timeout.Token);
        await socket.SendAsync(new byte[] { 1 }, SocketFlags.None, timeout.Token);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        listener?.Dispose();
        // Only the owner removes the socket file; a second launch never held the lock.
        if (lockFile is not null)
        {
            File.Delete(socketPath);
            lockFile.Dispose();
        }
    }
}
