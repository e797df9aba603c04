/*
 * Downloads an installer with progress and cancellation, yielding a path that
 * StartInstallerAndTrackForCleanup accepts, and cleans up a tracked leftover installer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.Features.ApplicationUpdates.Services;

public interface IUpdateInstallerService
{
    Task<string> DownloadInstallerAsync(string downloadUrl, IProgress<double> progress, CancellationToken cancellationToken);

    void StartInstallerAndTrackForCleanup(string installerFilePath);

    void CleanupPendingInstallerIfPresent();
}
