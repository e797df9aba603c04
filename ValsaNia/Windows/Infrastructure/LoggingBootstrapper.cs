using System.IO;
using Microsoft.Extensions.Logging;
using ValsaNia.Desktop.Platform;

namespace ValsaNia.Infrastructure;

/// <summary>
/// The Windows program's logging: a log file per day in %LOCALAPPDATA%\ValsaNia\Logs (the desktop program's
/// LocalFileLoggerProvider), with the installation's user id written at the start.
/// </summary>
internal static class LoggingBootstrapper
{
    public static string GetLogDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaNia", "Logs");

    public static ILoggerFactory CreateLoggerFactory(string userId)
    {
        var factory = LoggerFactory.Create(builder =>
            builder.SetMinimumLevel(LogLevel.Debug).AddProvider(new LocalFileLoggerProvider(GetLogDirectory(), extended: false)));
        factory.CreateLogger("Startup").LogInformation("Logging started for user {UserId}", userId);
        return factory;
    }
}
