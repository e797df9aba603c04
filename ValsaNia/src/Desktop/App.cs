/*
 * Runs the desktop application's lifecycle. It builds the main window, loads services off the UI
 * thread once the window opens, and sends each confirmed close through unsaved-change
 * confirmation, a shutdown notification and audio device release. The Opened, Closing, activation
 * and Exit handlers share _services, _workspaceReady and _exiting, so each handler checks them
 * before touching services. The first confirmed close is cancelled so the async cleanup can run,
 * and the handler then calls Close again with a flag set so the second pass goes through. A
 * missing licence triggers CheckAccessAsync, which can close the window.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.ErrorHandling.Services;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.Telemetry;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ValsaNia.Mac.Controls.Behaviors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Desktop
{
    public class App : Application
    {
        private ServiceProvider? _services;
        /// <summary>
        /// _exiting makes startup, activation and access checks stop early and blocks repeated
        /// shutdowns. _workspaceReady decides whether closing needs confirmation and cleanup.
        /// _checkingAccess stops CheckAccessAsync from running twice at once.
        /// </summary>
        private bool _exiting, _workspaceReady, _checkingAccess;
        /// <summary>
        /// Passed to the window and to service creation, so startup problems are reported through
        /// it rather than thrown.
        /// </summary>
        private readonly OperationFailureTracker _failures = new();

        public override void Initialize()
        {
            TooltipPolicy.Disable();
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                MainWindow window = new(_failures);
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                desktop.MainWindow = window;
                // Captured by the Closing handler and set only after cleanup, so the
                // window.Close() in the finally block passes straight through.
                bool closeReady = false;

                window.Closing += async (_, args) =>
                {
                    // Before services exist or the workspace is ready, the window closes with no
                    // confirmation or cleanup.
                    if (closeReady || _services is null || !_workspaceReady) return;
                    args.Cancel = true;
                    // A close request that arrives while shutdown is already running is cancelled
                    // and ignored, so cleanup runs only once.
                    if (_exiting) return;
                    _exiting = true;
                    var shutdownTimer = System.Diagnostics.Stopwatch.StartNew();
                    var shutdownLog = _services.GetRequiredService<ILoggerFactory>().CreateLogger("Shutdown");
                    shutdownLog.LogInformation("Close requested. Reason={Reason}", args.CloseReason);
                    try
                    {
                        // Confirmation is skipped while an update installs. If the user declines,
                        // _exiting is reset so a later close can try again, and the access check
                        // is posted again when there is no licence.
                        if (!window.InstallingUpdate && !await window.ConfirmCloseAsync())
                        {
                            _exiting = false;
                            shutdownLog.LogInformation("Close cancelled; keeping unsaved changes.");
                            var license = _services.GetRequiredService<DesktopLicenseProvider>();
                            if (license.GetCurrentLicense() is null)
                                Dispatcher.UIThread.Post(async () => await CheckAccessAsync(window, _services, license));
                            return;
                        }
                        shutdownLog.LogInformation("Close confirmed after {ElapsedMs} ms.", shutdownTimer.ElapsedMilliseconds);

                        // The shutdown notification is sent only with a current licence and when
                        // no update is installing.
                        if (!window.InstallingUpdate && _services.GetRequiredService<DesktopLicenseProvider>().GetCurrentLicense() is not null)
                            await _services.GetRequiredService<INotificationService>().Notify(new ApplicationShutdownNotification(_ => { }));
                        shutdownLog.LogInformation("Shutdown actions completed after {ElapsedMs} ms.", shutdownTimer.ElapsedMilliseconds);
                    }
                    catch (Exception error) { _services.GetRequiredService<ILoggerFactory>().CreateLogger("Shutdown").LogWarning(error, "A shutdown preset failed."); }
                    finally
                    {
                        // _exiting is false here only when the user declined to close. If
                        // confirmation or the notification throws, _exiting stays true and
                        // shutdown continues.
                        if (_exiting)
                        {
                            try
                            {
                                await _services.GetRequiredService<DesktopDeviceService>().StopAsync();
                                shutdownLog.LogInformation("Audio devices released after {ElapsedMs} ms.", shutdownTimer.ElapsedMilliseconds);
                            }
                            catch (Exception error)
                            {
                                _services.GetRequiredService<ILoggerFactory>().CreateLogger("Shutdown").LogWarning(error, "Could not finish releasing audio devices.");
                            }
                            finally
                            {
                                // Runs in finally so the window still closes when StopAsync fails.
                                closeReady = true;
                                window.Close();
                            }
                        }
                    }
                };
                window.Opened += async (_, _) => await StartAsync(window);
                // An activation request from another launch is handled on the UI thread and
                // ignored once exiting. It restores a minimized window and brings the current
                // dialog forward.
                Program.Instance?.ActivationRequested += () => Dispatcher.UIThread.Post(() =>
                {
                    if (_exiting) return;
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Show();
                    window.ActivateCurrentDialogOrWindow();
                    _services?.GetRequiredService<ILoggerFactory>().CreateLogger("Startup").LogInformation("Existing window activated.");
                });
                // Setting _exiting here makes a StartAsync that is still running dispose the
                // provider it builds, because _services is still null at that point.
                desktop.Exit += (_, _) =>
                {
                    _exiting = true;
                    _services?.GetRequiredService<ApplicationSessionTelemetry>().Stop();
                    _services?.GetRequiredService<ILoggerFactory>().CreateLogger("Startup")
                        .LogInformation("Application exited.");
                    DisposeServices(_services);
                    _services = null;
                };
            }
            base.OnFrameworkInitializationCompleted();
        }

        private async Task StartAsync(MainWindow window)
        {
            if (_exiting) return;
            // The startup error recorded by Program is shown through the tracker, and services are
            // never loaded.
            if (Program.StartupError is { } startupError) { _failures.ReportFailure(startupError); return; } // do not throw out of Opened
            try
            {
                if (DesktopBuildExpiration.IsExpired)
                {
                    await window.ShowExpiredBuildAsync(Program.Paths);
                    return;
                }

                // Services are created on the thread pool so the window stays responsive. If an
                // exit began in the meantime, the new provider is disposed here, because the Exit
                // handler had nothing to dispose.
                var services = await Task.Run(() => DesktopServices.CreateAsync(Program.Paths, new AvaloniaDispatcherService(), failures: _failures));
                if (_exiting)
                {
                    DisposeServices(services);
                    return;
                }
                _services = services;
                services.GetRequiredService<ApplicationSessionTelemetry>().Start();
                JsonUserSettings settings = services.GetRequiredService<JsonUserSettings>();
                window.UseSettings(settings);

                DesktopLicenseProvider license = services.GetRequiredService<DesktopLicenseProvider>();
                Task<bool> setup = window.EnsureSetupAsync(services);
                // Read before awaiting, this is true only when setup had already completed
                // synchronously with true, meaning no setup flow was shown. Only then does
                // StartMinimized apply.
                bool alreadyConfigured = setup.IsCompletedSuccessfully && setup.Result;
                // Failed setup or no licence closes the window. Since _workspaceReady is still
                // false, the Closing handler lets it close without confirmation.
                if (!await setup || license.GetCurrentLicense() is null)
                {
                    window.Close();
                    return;
                }
                if (_exiting) return;
                if (alreadyConfigured && window.General.StartMinimized)
                    window.WindowState = WindowState.Minimized;

                window.UseWorkspace(services.GetRequiredService<DesktopDeviceService>(),
                    services.GetRequiredService<DesktopLicenseProvider>(),
                    new AvaloniaDispatcherService(),
                    services);
                // From this point on, closing goes through confirmation and cleanup.
                _workspaceReady = true;
                window.StartFooter();
                // Each licence change is posted to the UI thread. CheckAccessAsync does nothing
                // while a licence is present.
                license.Changed += () => Dispatcher.UIThread.Post(async () => await CheckAccessAsync(window, services, license));
                services.GetRequiredService<PresetTriggerMonitorService>().Start();
                await services.GetRequiredService<INotificationService>().Notify(new ApplicationStartedNotification());
                await services.GetRequiredService<IDesktopUpdateInstaller>().CleanupPendingDownloadsAsync();
            }
            catch (Exception error)
            {
                // Only secret storage and platform errors show their own message, and every other
                // error gets the general one. Failures that happen during exit are not reported.
                if (!_exiting) _failures.ReportFailure(error is SecretStorageException or PlatformNotSupportedException ? error.Message : "HiFi Control could not load its settings or startup services. Check that your data folder is writable, then restart HiFi Control. Your saved data has been kept.");
            }
        }

        private async Task CheckAccessAsync(MainWindow window, ServiceProvider services, DesktopLicenseProvider license)
        {
            // Returns early while exiting, before the workspace is ready, during a running check,
            // while the licence provider is busy, or when a licence already exists.
            if (_exiting || !_workspaceReady || _checkingAccess || license.Busy || license.GetCurrentLicense() is not null) return;
            _checkingAccess = true;
            try
            {
                // Failed recovery closes the window unless the app is already exiting. An
                // exception here also closes the window after logging.
                if (!await window.RecoverAccessAsync(services) && !_exiting)
                    window.Close();
            }
            catch (Exception error)
            {
                services.GetRequiredService<ILoggerFactory>().CreateLogger("Setup").LogError(error, "Licence setup could not open.");
                window.Close();
            }
            finally { _checkingAccess = false; }
        }

        /// <summary>
        /// Does nothing for null. The logger factory is fetched before the provider is disposed and
        /// disposed after it, so it is still available while the provider's services are disposed.
        /// </summary>
        private static void DisposeServices(ServiceProvider? services)
        {
            if (services is null) return;
            ILoggerFactory loggers = services.GetRequiredService<ILoggerFactory>();
            services.Dispose();
            loggers.Dispose();
        }
    }
}
