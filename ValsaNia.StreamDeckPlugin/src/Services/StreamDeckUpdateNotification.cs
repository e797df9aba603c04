using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ApplicationUpdates;
using ValsaNia.Contracts.Features.Settings;
#if WINDOWS
using ValsaNia.StreamDeckPlugin.UI;
#endif
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaNia.StreamDeckPlugin.Services;

internal sealed class StreamDeckUpdateNotification
{
    private readonly IStreamDeckWebSocketServer _server;
    private readonly IStreamDeckPluginUpdateService _updates;
    private readonly IStartupDialogQueue _dialogs;
    private readonly IUserSettings _userSettings;
    private readonly Action<string, StreamDeckPluginUpdateCheckResult> _showDialog;
    private volatile bool _active;
    private volatile bool _shown;

#if WINDOWS
    /// <summary>
    /// Production path; the internal constructor lets the dialog action be replaced.
    /// </summary>
    public StreamDeckUpdateNotification(IStreamDeckWebSocketServer server, IStreamDeckPluginUpdateService updates, IStartupDialogQueue dialogs, IUserSettings userSettings, IExternalUrlService externalUrls) : this(server, updates, dialogs, userSettings, (version, result) => new StreamDeckUpdateDialog(version, result, externalUrls).ShowOwnedDialog()) { }
#endif

    internal StreamDeckUpdateNotification(IStreamDeckWebSocketServer server, IStreamDeckPluginUpdateService updates, IStartupDialogQueue dialogs, IUserSettings userSettings, Action<string, StreamDeckPluginUpdateCheckResult> showDialog)
    {
        _server = server;
        _updates = updates;
        _dialogs = dialogs;
        _userSettings = userSettings;
        _showDialog = showDialog;
    }

    public void Start()
    {
        if (_active)
        {
            return;
        }
        _active = true;
        _server.ClientConnected += OnStatusChanged;
        _server.StatusChanged += OnStatusChanged;
        QueueUpdateCheck();
    }

    public void Stop()
    {
        _active = false;
        _server.ClientConnected -= OnStatusChanged;
        _server.StatusChanged -= OnStatusChanged;
    }

    private void OnStatusChanged(object sender, EventArgs e) => QueueUpdateCheck();

    private void QueueUpdateCheck()
    {
        if (_active && !_shown && GetInstalledVersion() is not null)
        {
            _dialogs.Enqueue("StreamDeck.PluginUpdate", ShowUpdateIfAvailableAsync);
        }
    }

    private string GetInstalledVersion()
    {
        var clients = _server.ConnectedClients;
        // A client without a reported version means the version is not yet known, so no check is
        // queued.
        if (clients.Count == 0 || clients.Any(static client => string.IsNullOrWhiteSpace(client.PluginVersion)))
        {
            return null;
        }
        // Every client must report the same version; two clients on different versions give null,
        // so no check runs until they agree.
        var versions = clients.Select(static client => client.PluginVersion).Distinct(StringComparer.Ordinal).ToArray();
        return versions.Length == 1 ? versions[0] : null;
    }

    private async Task ShowUpdateIfAvailableAsync()
    {
        while (_active && !_shown)
        {
            var installedVersion = GetInstalledVersion();
            if (installedVersion is null)
            {
                return;
            }
            var result = await _updates.CheckForUpdatesAsync(installedVersion);
            // Stop() or an earlier dialog may have happened during the await.
            if (!_active || _shown)
            {
                return;
            }
            // The check awaited above may have run against a version that has since changed (a
            // client reconnected with another plugin build); loop and check again rather than show
            // a result for the old version.
            if (!string.Equals(installedVersion, GetInstalledVersion(), StringComparison.Ordinal))
            {
                continue;
            }
            if (result is null)
            {
                return;
            }
            // Beta and alpha flags survive only when the matching setting is exactly "True"; a
            // missing or other value suppresses them, while final releases always count.
            var preferences = result with { IsBetaUpdateAvailable = result.IsBetaUpdateAvailable && _userSettings.GetValue("NotifyBetaReleaseUpdateAvailable") == bool.TrueString, IsAlphaUpdateAvailable = result.IsAlphaUpdateAvailable && _userSettings.GetValue("NotifyAlphaReleaseUpdateAvailable") == bool.TrueString };
            if (!preferences.IsFinalUpdateAvailable && !preferences.IsBetaUpdateAvailable && !preferences.IsAlphaUpdateAvailable)
            {
                return;
            }
            // Set before showing so a check queued by a later status event sees it and does
            // nothing; the dialog appears at most once per instance.
            _shown = true;
            _showDialog(installedVersion, preferences);
        }
    }
}
