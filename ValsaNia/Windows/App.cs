using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.ApplicationFeatures.Services;
using ValsaNia.Infrastructure;

namespace ValsaNia;

/// <summary>
/// The Windows program's start: single-instance guard, splash, services (ServicesConfigurator), plug-ins and
/// features (ApplicationBootstrapper), then the main window, whose loading is raised through the MainWindowStub.
/// </summary>
public class App : Application
{
    public Lazy<IServiceProvider> Services { get; } = new(ServicesConfigurator.ConfigureServices);

    [STAThread]
    public static void Main()
    {
        // The jump list's Quit starts the program with --quit: it signals the running instance (SystemTrayFeature) and ends.
        if (Environment.GetCommandLineArgs().Contains("--quit"))
        {
            if (EventWaitHandle.TryOpenExisting("ValsaNia_QuitEvent", out var quitEvent))
                quitEvent.Set();
            return;
        }

        if (!SingleInstanceGuard.TryAcquire())
            return;

        new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The keys the views look up; the dark theme is the start's look (ThemeService swaps it for a saved light theme).
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/CommonResources.xaml", UriKind.Relative) });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/DarkTheme.xaml", UriKind.Relative) });

        var splash = new SplashWindow();
        splash.Show();

        var services = Services.Value;
        await ApplicationBootstrapper.BootstrapAsync(services, splash.UpdateLicenseStatus);

        // The first start, and a start without a licence (trial over, licence released), runs the setup wizard; it ends
        // the program when the terms or a licence are missing.
        var setupWizard = services.GetRequiredService<Features.SetupWizard.ISetupWizardFeature>();
        var licences = services.GetRequiredService<Features.LicenseManagement.Services.ILicenseManagementService>();
        var wizardShown = !setupWizard.HasCompletedWizard() || licences.GetCurrentLicense() is null;
        if (wizardShown)
        {
            splash.Hide();
            setupWizard.ShowWizardWithoutOwner();
            if (!setupWizard.HasCompletedWizard() || licences.GetCurrentLicense() is null)
                return;
        }

        var mainWindow = new MainWindow(services);
        mainWindow.Closed += (_, _) => Shutdown();
        MainWindow = mainWindow;
        // "Start minimized" (general settings) is honoured when the setup wizard was not shown, as on the desktop.
        if (!wizardShown && services.GetRequiredService<Contracts.Features.Settings.IUserSettings>().GetValue("StartMinimized") == "True")
            mainWindow.WindowState = WindowState.Minimized;
        mainWindow.Show();
        splash.Close();
        ((MainWindowStub)services.GetRequiredService<IMainWindowStub>()).TriggerLoadedEvent(mainWindow);
        // A second start signals this instance (SingleInstanceGuard), which brings its window back.
        SingleInstanceGuard.StartListening(services.GetRequiredService<IMainWindowStub>().Show);
        // Queued startup dialogs (the Stream Deck plug-in's update notice) wait for this; the program's own update is
        // offered by the footer's update hint, so the queue's first step shows nothing.
        await services.GetRequiredService<StartupDialogQueue>().StartAsync(() => Task.CompletedTask);
    }
}
