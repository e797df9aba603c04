using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Views;
using ValsaNia.Mac.Controls.Typography;
using ValsaNia.Presentation.Navigation;
using Xunit;

namespace ValsaNia.Desktop.Tests;

public static class DesktopTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithValsaNiaFonts();
}

public static class Headless
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(DesktopTestApp));

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}

public class WindowTests
{
    [Fact]
    public void TheWorkspaceAndEverySettingsPageOpenWithTheAppResources()
    {
        Headless.Run(() =>
        {
            var services = DesktopServices.CreateAsync(TestPaths.Create(), new InlineDispatcher()).GetAwaiter().GetResult();
            var license = services.GetRequiredService<DesktopLicenseProvider>();
            license.StartTrialAsync().GetAwaiter().GetResult();
            var window = new MainWindow();
            window.UseSettings(services.GetRequiredService<JsonUserSettings>());
            window.UseWorkspace(services.GetRequiredService<DesktopDeviceService>(), license, new InlineDispatcher(), services);
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var host = window.FindControl<ContentControl>("ScreenHost")!;
            Assert.IsType<AudioControlView>(host.Content);

            var navigation = ((Presentation.DesktopViewModel)window.DataContext!).Navigation;
            foreach (var page in new[] { "general", "hotkeys", "favorite-devices", "Presets", "license", "updates", "about", "heos" })
            {
                navigation.Navigate(new NavigationLocation(page));
                Dispatcher.UIThread.RunJobs();
                Assert.NotSame(host.Content, null);
                Assert.IsNotType<AudioControlView>(host.Content);
            }
            window.Close();
            services.GetRequiredService<DesktopDeviceService>().StopAsync().GetAwaiter().GetResult();
        });
    }
}
