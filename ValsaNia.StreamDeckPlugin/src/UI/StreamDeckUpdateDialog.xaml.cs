/*
 * Shows the Stream Deck plugin update choices in a modal window. The constructor turns one
 * update-check result into stable, beta and alpha cards, and each card shows either a download
 * button or an unavailable note. Button handlers pass the matching URL and a source tag to the
 * external URL service through OpenLink, which reports failures inline. ShowOwnedDialog centres
 * the dialog on the main window when it can, and OnSourceInitialized sets a title bar attribute
 * once the native handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ApplicationUpdates;

namespace ValsaNia.StreamDeckPlugin.UI;

internal partial class StreamDeckUpdateDialog : Window
{
    internal const string BetaGuideUrl = "https://docs.example/kb/stream-deck/install-beta";

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private readonly StreamDeckPluginUpdateCheckResult _update;
    private readonly IExternalUrlService _externalUrls;

    internal StreamDeckUpdateDialog(
        string installedVersion,
        StreamDeckPluginUpdateCheckResult update,
        IExternalUrlService externalUrls)
    {
        _update = update;
        _externalUrls = externalUrls;

        // Named elements are only set after InitializeComponent, so every assignment below must
        // follow it.
        InitializeComponent();
        // Keeps the window from growing taller than the usable screen area.
        MaxHeight = SystemParameters.WorkArea.Height;
        InstalledVersionText.Text = $"Installed plugin: {installedVersion}";
        StableCard.Visibility = update.IsFinalUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        BetaCard.Visibility = update.IsBetaUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        AlphaCard.Visibility = update.IsAlphaUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        StableVersionText.Text = update.LatestFinalVersion!;
        BetaVersionText.Text = update.LatestBetaVersion!;
        AlphaVersionText.Text = update.LatestAlphaVersion!;
        // For each tier exactly one of the button and the unavailable note is visible, chosen by
        // whether that tier's download URL is null.
        StableDownloadButton.Visibility = update.LatestFinalDownloadUrl is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        StableUnavailableText.Visibility = update.LatestFinalDownloadUrl is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        BetaDownloadButton.Visibility = update.LatestBetaDownloadUrl is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        BetaUnavailableText.Visibility = update.LatestBetaDownloadUrl is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        AlphaDownloadButton.Visibility = update.LatestAlphaDownloadUrl is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        AlphaUnavailableText.Visibility = update.LatestAlphaDownloadUrl is null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    internal void ShowOwnedDialog()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application or a dispatcher that is shutting down, the method returns without
        // showing anything.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        var owner = System.Windows.Application.Current?.MainWindow;
        // A hidden or minimized main window is not used as owner, so the dialog falls back to its
        // default startup location.
        if (owner is { IsVisible: true, WindowState: not WindowState.Minimized })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Blocks until the dialog closes.
        ShowDialog();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The native handle exists only from this point, so the DWM call cannot move to the
        // constructor.
        base.OnSourceInitialized(e);
        var darkTitleBar = (TryFindResource("UseDarkTitleBar") as bool?) == true ? 1 : 0;

        // The return code is discarded, so a failed call keeps the default title bar.
        _ = DwmSetWindowAttribute(
            new WindowInteropHelper(this).Handle,
            20,
            ref darkTitleBar,
            sizeof(int));
    }

    private void StableDownload_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(_update.LatestFinalDownloadUrl, "stream_deck_plugin_update_stable");
    }

    private void BetaDownload_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(_update.LatestBetaDownloadUrl, "stream_deck_plugin_update_beta");
    }

    private void AlphaDownload_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(_update.LatestAlphaDownloadUrl, "stream_deck_plugin_update_alpha");
    }

    private void BetaGuide_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(BetaGuideUrl, "stream_deck_plugin_beta_guide");
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenLink(string? url, string source)
    {
        // A null URL does nothing; the download buttons are already hidden when their URL is null.
        if (url is null)
        {
            return;
        }

        try
        {
            _externalUrls.OpenUrl(url, source);
            // A successful open hides an error message left by an earlier failed attempt.
            LinkErrorText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any exception from the service is caught and shown here instead of escaping the
            // click handler.
            LinkErrorText.Text = "The browser could not be opened. Please try again.";
            LinkErrorText.Visibility = Visibility.Visible;
        }
    }
}
