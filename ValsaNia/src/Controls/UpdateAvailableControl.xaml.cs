/*
 * Shows a clickable update hint that stays collapsed until an awaited update check reports a newer
 * release. Clicking it then opens that release's download address through the shell. Initialize is
 * the only place the address is set, so a click does nothing before it runs or when no update is
 * found.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Features.VersionManagement;

namespace ValsaNia.Controls;

public partial class UpdateAvailableControl : UserControl
{
    private string? _downloadUrl;

    public UpdateAvailableControl()
    {
        InitializeComponent();
        Visibility = Visibility.Collapsed;
    }

    public async Task Initialize(IVersionManagementService versionManagementService)
    {
        var updateCheck = await versionManagementService.CheckForUpdatesAsync();
        // The pattern requires both an available update and a non-null release; otherwise the
        // control stays collapsed and no address is stored.
        if (updateCheck is not { IsUpdateAvailable: true, LatestRelease: not null })
        {
            return;
        }

        _downloadUrl = updateCheck.LatestRelease.DownloadUrl;
        NewVersionText.Text = $"New version available: {updateCheck.LatestRelease.Version}";
        Visibility = Visibility.Visible;
    }

    private void HintBorder_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrEmpty(_downloadUrl))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = _downloadUrl,
            UseShellExecute = true
        });
    }
}
