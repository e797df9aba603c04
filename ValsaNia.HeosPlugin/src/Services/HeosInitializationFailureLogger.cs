/*
 * Rate-limits warnings about HEOS component initialization failures. Each failure is reduced to a
 * key of host name, stage, exception type, message, and socket error codes taken from the first
 * SocketException in the inner-exception chain. RepeatedFailureTracker decides whether that key is
 * logged now, and the logged warning carries the suppressed count the tracker hands back.
 * ConnectionSucceeded resets the tracker for the shared operation name.
 */
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

internal sealed class HeosInitializationFailureLogger
{
    /// <summary>
    /// Every failure is reported under this one operation name, which is also the name
    /// ConnectionSucceeded resets.
    /// </summary>
    private const string InitializationOperation = "initialization";

    private readonly string _componentId;
    private readonly string _model;
    private readonly ILogger? _logger;
    private readonly ValsaNia.Diagnostics.RepeatedFailureTracker<FailureKey> _failures;

    public HeosInitializationFailureLogger(
        string componentId,
        string model,
        ILogger? logger,
        TimeProvider? timeProvider = null)
    {
        _componentId = componentId;
        _model = model;
        _logger = logger;
        _failures = new(timeProvider);
    }

    internal void LogFailure(
        string hostname,
        string stage,
        TimeSpan elapsed,
        Exception error)
    {
        var socketException = FindSocketException(error);
        var key = new FailureKey(
            hostname,
            stage,
            error.GetType(),
            error.Message,
            socketException?.SocketErrorCode,
            socketException?.NativeErrorCode);

        // A false result means the warning is suppressed entirely.
        if (!_failures.TryReport(InitializationOperation, key, out var suppressedFailureCount))
            return;

        _logger?.LogWarning(
            error,
            "Failed to initialize HEOS component {ComponentId} ({Model}) " +
            "at {Hostname} during {InitializationStage} after {ElapsedMs:F0} ms: " +
            "{ErrorType}: {ErrorMessage}. SocketError={SocketErrorCode}, " +
            "NativeError={NativeErrorCode}. Repeated identical failures suppressed since " +
            "the previous warning: {SuppressedFailureCount}",
            _componentId,
            _model,
            hostname,
            stage,
            elapsed.TotalMilliseconds,
            error.GetType().Name,
            error.Message,
            socketException?.SocketErrorCode,
            socketException?.NativeErrorCode,
            suppressedFailureCount);
    }

    internal void ConnectionSucceeded()
    {
        _failures.Reset(InitializationOperation);
    }

    /// <summary>
    /// Walks outward-in through InnerException and returns the first SocketException found, or null
    /// if none is in the chain.
    /// </summary>
    private static SocketException? FindSocketException(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketException)
                return socketException;
        }

        return null;
    }

    /// <summary>
    /// Record value equality makes two failures identical only if all six fields match. For
    /// example, the same host and stage with a different message form a distinct key.
    /// </summary>
    private sealed record FailureKey(
        string Hostname,
        string Stage,
        Type ErrorType,
        string ErrorMessage,
        SocketError? SocketErrorCode,
        int? NativeErrorCode);
}
