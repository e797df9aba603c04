using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;

namespace ValsaNia.SpotifyPlugin.Avalonia;

/// <summary>
/// Settings page for the Spotify account. The model is activated while the page is shown, as the WPF card does on
/// Loaded/Unloaded; the buttons call the model.
/// </summary>
public partial class SpotifySettingsView : UserControl
{
    public SpotifySettingsView()
    {
        InitializeComponent();
    }

    private SpotifySettingsCardViewModel? Model => DataContext as SpotifySettingsCardViewModel;

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Model?.Activate();
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        Model?.Deactivate();
    }

    private async void Connect(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ConnectAsync();
    }

    private void Cancel(object? sender, RoutedEventArgs e) => Model?.CancelLogin();

    private void Disconnect(object? sender, RoutedEventArgs e) => Model?.Disconnect();

    private async void CopyRedirectUri(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(model.RedirectUri);
        model.RecordRedirectAddressCopied();
    }

    private async void OpenLink(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || (sender as Control)?.DataContext is not SpotifySetupStep { LinkUrl: { } url } step) return;
        try
        {
            model.OpenWebsite(url, step.Number);
        }
        catch (Exception)
        {
            // As in the WPF card: when the site cannot be opened, its address is copied instead.
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(url);
            model.ShowWebsiteAddressCopied();
        }
    }
}
