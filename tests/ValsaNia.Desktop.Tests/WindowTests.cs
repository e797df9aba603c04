/*
 * Sets up the shared headless Avalonia session the desktop tests run in. It checks in a real main
 * window that every settings page replaces the start screen, and that a saved preset reopens with
 * its action values and its chosen input.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Settings;
using ValsaNia.Desktop.Views;
using ValsaNia.Mac.Controls.Settings;
using ValsaNia.Mac.Controls.Typography;
using ValsaNia.Presentation.Navigation;
using Xunit;

namespace ValsaNia.Desktop.Tests;

public static class DesktopTestApp
{
    /// <summary>
    /// Skia renders for real because headless drawing is off, and the app's fonts are registered.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithValsaNiaFonts();
}

public static class Headless
{
    /// <summary>
    /// Started on first use of Headless and kept for the test run, so every Run shares one UI
    /// thread.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(DesktopTestApp));

    /// <summary>
    /// Blocks until the action has run on the session's UI thread; an exception in the action fails
    /// the caller.
    /// </summary>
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
            // The workspace starts on the audio control screen.
            Assert.IsType<AudioControlView>(host.Content);

            var navigation = ((Presentation.DesktopViewModel)window.DataContext!).Navigation;
            // Each page key navigates away, after which the host must show something other than
            // the audio screen.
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

    [Fact]
    public void APresetReopenedForEditingKeepsTheValuesOfItsActions() => CommandTests.InWorkspace((services, host) =>
    {
        // A favourite with id dev gives the preset actions a device to target.
        services.GetRequiredService<IFavoriteDevicesService>().AddFavoriteDevice(new("dev", "BluOSFeature", "Node", [AudioComponentType.Amplifier],
            "Bluesound", "NODE", "", "90:56:82:00:00:01", "127.0.0.1", 0)).GetAwaiter().GetResult();
        var window = TopLevel.GetTopLevel(host)!;
        // Navigates to the presets page with an id of new, null or a saved one, then runs the UI
        // jobs.
        void Open(string? id) { ((Presentation.DesktopViewModel)window.DataContext!).Navigation.Navigate(new NavigationLocation("Presets", id)); Dispatcher.UIThread.RunJobs(); }
        Open("new");
        var editor = (PresetsSettingsViewModel)window.GetVisualDescendants().OfType<PresetsSettingsView>().Single().DataContext!;
        // Flattens every parameter value of every step, in order.
        string[] Values() => editor.Steps.SelectMany(step => step.Parameters.Select(parameter => parameter.Value)).ToArray();
        void Add(string action, string value)
        {
            editor.SelectedAction = editor.Actions.First(item => item.Name == action);
            editor.AddAction.Execute(null);
            Dispatcher.UIThread.RunJobs();
            // The added step is the last one; its first parameter takes the device id and the
            // second the value.
            var parameters = editor.Steps[^1].Parameters;
            parameters[0].Value = "dev";
            // The input source is chosen from the choices read from the device.
            if (parameters[1].IsChoice) parameters[1].SetChoices([new(value, value)]);
            parameters[1].Value = value;
            Dispatcher.UIThread.RunJobs();
        }

        editor.Name = "Evening";
        Add("Select Input Source", "Analog Input");
        Add("Set Amplifier Volume", "-30");
        editor.Save.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Saved", editor.Message);
        var id = editor.EditingId;
        // Leaving and reopening by id rebuilds the editor from the saved preset.
        Open(null);
        Open(id);
        // The device and input of the first step, then the device and volume of the second.
        Assert.Equal(["dev", "Analog Input", "dev", "-30"], Values());
        // Reading the device's choices again keeps the saved input shown.
        editor.Steps[0].Parameters[1].SetChoices([new("Spotify", "Spotify"), new("Analog Input", "Analog Input")]);
        Dispatcher.UIThread.RunJobs();
        // Finds the one visible combo box whose automation name is Input source.
        var input = window.GetVisualDescendants().OfType<ComboBox>().Single(box => box.IsEffectivelyVisible && AutomationProperties.GetName(box) == "Input source");
        Assert.Equal("Analog Input", (input.SelectedItem as PresetChoice)?.Name);
    });
}
