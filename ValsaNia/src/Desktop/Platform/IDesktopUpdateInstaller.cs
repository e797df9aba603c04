using ValsaNia.Features.ApplicationUpdates.Services;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Downloads, checks and installs an application update for this platform.
/// </summary>
internal interface IDesktopUpdateInstaller
{
    bool SupportsInstallation { get; }

    /// <summary>
    /// Downloads and verifies the update; returns the staged application to install.
    /// </summary>
    Task<string> PrepareAsync(PlatformUpdate update, IProgress<double> progress, CancellationToken token);

    /// <summary>
    /// Hands the staged application to an installer that replaces this copy after it exits.
    /// </summary>
    Task InstallOnExitAsync(string candidate);

    void Discard(string? candidate);

    /// <summary>
    /// Removes downloads left by an update that has since been installed.
    /// </summary>
    Task CleanupPendingDownloadsAsync();
}
