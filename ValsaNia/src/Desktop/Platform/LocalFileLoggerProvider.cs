using Microsoft.Extensions.Logging;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Writes log lines to one file per day in the log folder. Information and above are written;
/// extended logging adds Debug. Exceptions are written by type only, never their message.
/// </summary>
internal sealed class LocalFileLoggerProvider(string directory, bool extended) : ILoggerProvider
{
    private readonly LogLevel minimum = extended ? LogLevel.Debug : LogLevel.Information;
    private readonly object gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string line)
    {
        lock (gate)
        {
            try { File.AppendAllText(Path.Combine(directory, $"ValsaNia-{DateTime.UtcNow:yyyyMMdd}.log"), line + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private sealed class FileLogger(LocalFileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= owner.minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var error = exception is null ? "" : $" ({exception.GetType().Name})";
            owner.Write($"{DateTime.UtcNow:O} [{logLevel}] {category}: {formatter(state, exception)}{error}");
        }
    }
}
