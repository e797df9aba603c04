using Microsoft.Extensions.Logging;

namespace ValsaNia.MusicCastClient.Diagnostics;

/// <summary>
/// Logs the first failure of an operation at the requested level and repeats of it at debug level,
/// until the operation succeeds again and is reset.
/// </summary>
public sealed class MusicCastFailureLogger(ILogger logger)
{
    private readonly HashSet<string> _failing = new(StringComparer.Ordinal);

    public void Report(string operation, Exception exception, LogLevel level, string message, params object?[] args)
    {
        bool first;
        lock (_failing)
            first = _failing.Add(operation);
        logger.Log(first ? level : LogLevel.Debug, exception, message, args);
    }

    public void Reset(string operation)
    {
        lock (_failing)
            _failing.Remove(operation);
    }
}
