/*
 * Runs the settings view inside a headless Avalonia session styled with the Fluent theme. Inside
 * the session's dispatcher it builds a full SpotifyHost and shows the view in a window. It then
 * checks that typing a valid client id into the visible text box reaches the view model's ClientId
 * and enables the Connect button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using ValsaNia.SpotifyPlugin.Avalonia;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;

namespace ValsaNia.SpotifyPlugin.Tests;

public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class ViewTests
{
    /// <summary>
    /// One headless session, started once and shared by every test in the class.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    [Fact]
    public void Settings_page_takes_the_client_id_and_enables_connect() => Session.Dispatch(() =>
    {
        using var host = new SpotifyHost();
        var view = (SpotifySettingsView)host.SettingsPage.CreateView();
        var window = new Window { Content = view };
        window.Show();
        // Only effectively visible controls count, and Single requires exactly one visible text
        // box.
        var box = view.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsEffectivelyVisible);
        var connect = view.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && "Connect to Spotify".Equals(b.Content));
        Assert.False(connect.IsEnabled);
        box.Text = SpotifyHost.ClientId;
        Assert.Equal((SpotifyHost.ClientId, true), (((SpotifySettingsCardViewModel)view.DataContext!).ClientId, connect.IsEnabled));
        window.Close();
    }, CancellationToken.None).GetAwaiter().GetResult();
}
