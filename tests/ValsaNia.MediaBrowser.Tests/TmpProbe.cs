using Avalonia.Headless;
using Xunit;
namespace ValsaNia.MediaBrowser.Tests;
public class TmpProbe
{
    [Fact]
    public async Task Probe()
    {
        await using var host = await MediaBrowserHost.StartAsync(withPlayer: true);
        Avalonia.Controls.Window w = null!;
        MediaBrowserHost.Ui(() =>
        {
            var view = (Avalonia.Controls.Control)host.Views.Views.Single().CreateView();
            w = new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 };
            w.Show();
        });
        for (int i = 0; i < 30; i++) { await Task.Delay(100); MediaBrowserHost.Ui(() => Avalonia.Threading.Dispatcher.UIThread.RunJobs()); }
        MediaBrowserHost.Ui(() =>
        {
            var tree = Avalonia.Controls.NameScope.GetNameScope((Avalonia.StyledElement)w.Content!)!.Find("BrowseNavTree") as Avalonia.Controls.TreeView;
            Console.WriteLine("PROBE nodes: " + string.Join(",", ((System.Collections.IEnumerable)tree!.ItemsSource!).Cast<object>().Select(n => n.GetType().GetProperty("DisplayName")!.GetValue(n))));
            w.CaptureRenderedFrame()!.Save("/tmp/mb-view.png");
        });
    }
}
