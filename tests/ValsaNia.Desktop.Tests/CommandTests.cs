/*
 * Checks in a headless window that command ids open their views. It also checks that the core
 * hotkey commands have handlers and that the trial offers only the hotkeys it is entitled to.
 * InWorkspace builds the services, starts the trial, shows the main window and hands the test the
 * services and the ScreenHost control, then closes the window and stops the device service.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.Hotkeys.Services;
using Xunit;

namespace ValsaNia.Desktop.Tests;

public class CommandTests
{
    /// <summary>
    /// Runs on the shared headless UI thread, and the delegate is synchronous, so async setup is
    /// blocked on with GetResult; the trial is started before UseWorkspace receives the licence.
    /// </summary>
    internal static void InWorkspace(Action<IServiceProvider, ContentControl> test) => Headless.Run(() =>
    {
        var services = DesktopServices.CreateAsync(TestPaths.Create(), new InlineDispatcher()).GetAwaiter().GetResult();
        var license = services.GetRequiredService<DesktopLicenseProvider>();
        license.StartTrialAsync().GetAwaiter().GetResult();
        var window = new MainWindow();
        window.UseSettings(services.GetRequiredService<JsonUserSettings>());
        window.UseWorkspace(services.GetRequiredService<DesktopDeviceService>(), license, new InlineDispatcher(), services);
        window.Show();
        // Processes the queued UI work so ScreenHost holds its first screen before the test reads
        // it.
        Dispatcher.UIThread.RunJobs();
        test(services, window.FindControl<ContentControl>("ScreenHost")!);
        window.Close();
        services.GetRequiredService<DesktopDeviceService>().StopAsync().GetAwaiter().GetResult();
    });

    [Fact]
    public void TheMediaBrowserAndSystemOverviewOpenThroughTheirCommands() => InWorkspace((services, host) =>
    {
        var commands = services.GetRequiredService<ICommandService>();
        // Each pair is a command id and the type name of the view it must leave in ScreenHost;
        // they run in order in one window.
        foreach (var (id, view) in new[] { ("A2B3C4D5-E6F7-48A9-B0C1-D2E3F4A5B6C7", "MediaBrowserView"),
                     ("OpenSystemOverviewSecondaryModeCommand", "SystemOverviewView") })
        {
            Assert.True(commands.ExecuteCommand(id).GetAwaiter().GetResult());
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(view, host.Content?.GetType().Name);
        }
    });

    [Fact]
    public void TheCoreHotkeyCommandsHaveHandlersAndTheTrialGetsOnlyItsEntitledOnes() => InWorkspace((services, _) =>
    {
        // Core commands are the ones declared in the assembly that holds GlobalShortcutService.
        var core = services.GetRequiredService<IBindableCommandService>().GetBindableCommands().OfType<IHotkeyCommand>()
            .Where(command => command.GetType().Assembly == typeof(GlobalShortcutService).Assembly).ToArray();
        Assert.Contains(core, command => command.Id == StandardCommandIds.MuteAmpCommand);
        // The handler type is ICommandHandler closed over each command's runtime type, and it must
        // resolve from the services.
        Assert.All(core, command => Assert.NotNull(services.GetService(typeof(ICommandHandler<>).MakeGenericType(command.GetType()))));

        var offered = services.GetRequiredService<GlobalShortcutService>().Actions.Select(action => action.Id).ToArray();
        Assert.Contains("command:" + StandardCommandIds.MuteAmpCommand, offered);
        // The Essentials trial switches the amplifier-selection hotkey off.
        Assert.DoesNotContain("command:" + core.Single(command => command.Key == "SelectNextAmplifier").Id, offered);
    });
}
