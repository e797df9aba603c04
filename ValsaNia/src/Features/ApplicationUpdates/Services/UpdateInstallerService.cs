/*
 * Downloads an update installer and launches it, and cleans up the file on a later run.
 * DownloadInstallerAsync streams the URL's body into the temp folder, naming the file after the
 * URL's last path segment, and reports percent progress. It returns the path that
 * StartInstallerAndTrackForCleanup then takes. That method stores the path in the
 * "PendingUpdateInstallerPath" user setting and marks the shared shutdown context before starting
 * the installer with "/SILENT". CleanupPendingInstallerIfPresent reads that same setting back,
 * deletes the file, and clears the setting only once the file is gone.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.ApplicationFeatures.Services;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Downloads an update installer to disk, then launches it silently while the current process exits.
/// Tracks the downloaded installer path so it can be deleted on the next launch.
/// </summary>
internal class UpdateInstallerService : IUpdateInstallerService
{
    /// <summary>
    /// The same size serves as both the FileStream's internal buffer and the copy buffer.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// One client is shared by every instance for all downloads.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly IUserSettings _userSettings;
    private readonly ILogger<UpdateInstallerService> _logger;
    private readonly ApplicationShutdownContext _shutdownContext;
    /// <summary>
    /// The public constructor supplies Process.Start, and the internal constructor accepts any
    /// other launcher.
    /// </summary>
    private readonly Action<ProcessStartInfo> _startInstaller;

    public UpdateInstallerService(
        IUserSettings userSettings,
        ILogger<UpdateInstallerService> logger,
        ApplicationShutdownContext shutdownContext)
        : this(userSettings, logger, shutdownContext, static startInfo => Process.Start(startInfo))
    {
    }

    internal UpdateInstallerService(
        IUserSettings userSettings,
        ILogger<UpdateInstallerService> logger,
        ApplicationShutdownContext shutdownContext,
        Action<ProcessStartInfo> startInstaller)
    {
        _userSettings = userSettings;
        _logger = logger;
        _shutdownContext = shutdownContext;
        _startInstaller = startInstaller;
    }

    public async Task<string> DownloadInstallerAsync(
        string downloadUrl,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Query strings are ignored, so a URL whose path ends in "/files/Setup.exe" saves to
        // "Setup.exe" in the temp folder, overwriting any earlier file of that name.
        var destinationPath = Path.Combine(Path.GetTempPath(), GetFileNameFromUrl(downloadUrl));

        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
        // instead of being buffered whole in memory.
        using var response = await HttpClient.GetAsync(
            downloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // This throws on a non-success status before any file is created.
        response.EnsureSuccessStatusCode();

        // This is null when the server sends no Content-Length, and then no progress is reported.
        var totalBytes = response.Content.Headers.ContentLength;

        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        var buffer = new byte[BufferSize];
        long totalRead = 0;
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            totalRead += bytesRead;

            // The "is > 0" pattern rules out both null and zero, avoiding a divide by zero.
            // Progress is a percentage, not a fraction: 40960 of 163840 bytes reports 25.0.
            if (totalBytes is > 0)
            {
                progress?.Report(totalRead * 100.0 / totalBytes.Value);
            }
        }

        return destinationPath;
    }

    public void StartInstallerAndTrackForCleanup(string installerFilePath)
    {
        // Persist the path first so the installer file can be deleted on the next launch.
        _userSettings.SetValue("PendingUpdateInstallerPath", installerFilePath);

        // The old reason is kept so it can be put back if launching fails.
        var previousShutdownReason = _shutdownContext.Reason;
        _shutdownContext.Reason = ApplicationShutdownReason.UpdateInstallation;

        try
        {
            var startInfo = new ProcessStartInfo(installerFilePath)
            {
                UseShellExecute = true,
                ArgumentList = { "/SILENT" }
            };

            _startInstaller(startInfo);
        }
        catch
        {
            // The reason is restored only if nothing changed it meanwhile. The bare throw rethrows
            // the original exception, and the stored path is left for the next launch's cleanup.
            if (_shutdownContext.Reason == ApplicationShutdownReason.UpdateInstallation)
            {
                _shutdownContext.Reason = previousShutdownReason;
            }
            throw;
        }
    }

    public void CleanupPendingInstallerIfPresent()
    {
        var installerPath = _userSettings.GetValue("PendingUpdateInstallerPath");
        // If no installer is pending, nothing is done.
        if (string.IsNullOrWhiteSpace(installerPath))
        {
            return;
        }

        try
        {
            // A missing file counts as cleaned up, so the setting is still cleared below.
            if (File.Exists(installerPath))
            {
                File.Delete(installerPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On an I/O or permission failure the setting is kept, so deletion is retried on the
            // next launch. Other exception types propagate.
            _logger.LogWarning(ex, "Failed to delete leftover update installer at {Path}", installerPath);
            return;
        }

        _userSettings.SetValue("PendingUpdateInstallerPath", null);
    }

    private static string GetFileNameFromUrl(string url)
    {
        // new Uri throws for a relative or malformed URL. The fallback name covers a path with no
        // file segment, such as one ending in "/".
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        return string.IsNullOrWhiteSpace(fileName) ? "ValsaNiaSetup.exe" : fileName;
    }
}
