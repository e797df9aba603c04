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
        await ApplicationBootstrapper.BootstrapAsync(services);

        // The first start runs the setup wizard; it ends the program when the terms or a licence are missing.
        var setupWizard = services.GetRequiredService<Features.SetupWizard.ISetupWizardFeature>();
        if (!setupWizard.HasCompletedWizard())
        {
            splash.Hide();
            setupWizard.ShowWizardWithoutOwner();
            if (!setupWizard.HasCompletedWizard())
                return;
        }

        var mainWindow = new MainWindow(services);
        mainWindow.Closed += (_, _) => Shutdown();
        MainWindow = mainWindow;
        mainWindow.Show();
        splash.Close();
        ((MainWindowStub)services.GetRequiredService<IMainWindowStub>()).TriggerLoadedEvent(mainWindow);
    }
}
