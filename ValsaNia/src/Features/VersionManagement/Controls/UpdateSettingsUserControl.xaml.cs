/*
 * Shows the app's version and lets the user check for updates. Clicking the check button locks the
 * button and shows progress while the version service runs its check, then paints the status panel
 * for one of three outcomes: failure, newer release, or up to date. Only the newer-release outcome
 * stores a download URL, and the download button opens that URL. The other outcomes clear it, so
 * the URL and the button's visibility stay in step.
 */
using ValsaNia.Features.VersionManagement;
using ValsaNia.Features.ApplicationUpdates.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace ValsaNia.Features.VersionManagement.Controls;

public partial class UpdateSettingsUserControl
{
    private readonly IVersionManagementService _versionManagementService;
    private readonly ILogger<UpdateSettingsUserControl> _logger;
    /// <summary>
    /// Set only by ShowUpdateResult, and non-null only while the download button is visible for an
    /// available release.
    /// </summary>
    private string? _latestDownloadUrl;

    public UpdateSettingsUserControl(IVersionManagementService versionManagementService, ILogger<UpdateSettingsUserControl> logger)
    {
        _versionManagementService = versionManagementService;
        _logger = logger;

        InitializeComponent();

        // ShowUpdateResult formats the release version with this same method, so the current and
        // new version texts match.
        VersionText.Text = versionManagementService.GetDisplayVersion(null);
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button prevents a second check while one is pending. The finally block
        // re-enables it even if the await throws.
        CheckUpdatesButton.IsEnabled = false;
        UpdateCheckProgress.IsIndeterminate = true;
        UpdateCheckProgress.Visibility = Visibility.Visible;
        // Hides the previous result so a stale status is not shown during the new check.
        UpdateStatusPanel.Visibility = Visibility.Collapsed;

        try
        {
            var result = await _versionManagementService.CheckForUpdatesAsync();
            ShowUpdateResult(result);
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
            UpdateCheckProgress.IsIndeterminate = false;
            UpdateCheckProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowUpdateResult(UpdateCheckResult result)
    {
        UpdateStatusPanel.Visibility = Visibility.Visible;

        // Checked in order: failure, then an available update that has release data, else
        // "latest". An update flagged with a null LatestRelease therefore shows as up to date.
        if (!result.IsSuccess)
        {
            // Alpha 32 of 255 gives a faint tint, so the panel's text stays readable.
            UpdateStatusPanel.Background = new SolidColorBrush(Color.FromArgb(32, 255, 0, 0));
            UpdateStatusIcon.Text = "\uE783"; // Error icon
            UpdateStatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 153, 153));
            UpdateStatusText.Text = result.ErrorMessage;
            DownloadUpdateButton.Visibility = Visibility.Collapsed;
            _latestDownloadUrl = null;
        }
        else if (result.IsUpdateAvailable && result.LatestRelease != null)
        {
            UpdateStatusPanel.Background = new SolidColorBrush(Color.FromArgb(32, 0, 128, 255));
            UpdateStatusIcon.Text = "\uE896";
            UpdateStatusIcon.Foreground = (Brush)FindResource("AccentFillColorDefaultBrush");
            var version = _versionManagementService.GetDisplayVersion(result.LatestRelease.Version);
            UpdateStatusText.Text = $"A new version is available: {version}";
            DownloadUpdateButton.Visibility = Visibility.Visible;
            // Read later by DownloadUpdateButton_Click.
            _latestDownloadUrl = result.LatestRelease.DownloadUrl;
        }
        else
        {
            UpdateStatusPanel.Background = new SolidColorBrush(Color.FromArgb(32, 0, 255, 0));
            UpdateStatusIcon.Text = "\uE73E"; // Success/Check icon
            UpdateStatusIcon.Foreground = (Brush)FindResource("SystemFillColorSuccessBrush");
            UpdateStatusText.Text = "You're running the latest version.";
            DownloadUpdateButton.Visibility = Visibility.Collapsed;
            _latestDownloadUrl = null;
        }
    }

    private void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Clicked [Download Update] button.");
        // A null or empty URL makes the click do nothing beyond the log entry.
        if (!string.IsNullOrEmpty(_latestDownloadUrl))
        {
            // With UseShellExecute set, the shell opens the URL with its default handler instead
            // of trying to run it as an executable.
            var psi = new ProcessStartInfo
            {
                FileName = _latestDownloadUrl,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }
}
