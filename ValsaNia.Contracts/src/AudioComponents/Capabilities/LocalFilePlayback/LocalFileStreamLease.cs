namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

/// <summary>
/// Held while one response of a stream session is sent; disposing it runs the release once.
/// </summary>
public sealed class LocalFileStreamLease(Action? release = null) : IDisposable
{
    private Action? _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
