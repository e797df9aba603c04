/*
 * Drives the window after construction, through setup gating, workspace building and navigation
 * input. In the expired-build path, an update dialog is shown and then either the window closes or
 * an install begins. The setup wizard is shown at most once at a time and gates access on a
 * completed-setup flag and a current licence. UseSettings must run before any setup, because
 * OpenSetupAsync returns false while General is null. UseWorkspace disposes the previous workspace
 * objects before building new ones, so it can be called again with different services. After that,
 * navigation events swap the hosted control.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using ValsaNia.Desktop.Settings;
using ValsaNia.Desktop.Views;
using ValsaNia.Desktop.Setup;
using ValsaNia.Features.ErrorHandling.Services;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.UserFeedback.Services;
using ValsaNia.Mac.Controls.Behaviors;
using ValsaNia.Mac.Controls.Footer;
using ValsaNia.Mac.Controls.Navigation;
using ValsaNia.Mac.Controls.Setup;
using ValsaNia.Mac.Controls.Settings;
using ValsaNia.Presentation.Settings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Converters;

namespace ValsaNia.Desktop;

public partial class MainWindow {
    internal void UseSettings(JsonUserSettings settings) {
        // The callback reopens the full wizard, not the access-only one.
        General = new GeneralSettingsViewModel(
            settings,
            () => OpenSetupAsync(false));
    }
    /// <summary>
    /// Any recovery message in the settings file is surfaced as a failure before the dialog opens.
    /// The update check starts once the dialog has opened. If the install callback fires, the
    /// dialog closes and InstallAndQuit closes this window; otherwise this window closes after the
    /// dialog.
    /// </summary>
    internal async Task ShowExpiredBuildAsync(DesktopPaths paths) {
        JsonUserSettings settings = new JsonUserSettings(paths.SettingsFile);
        if (settings.RecoveryMessage is string message) {
            _failures.ReportFailure(message);
        }
        UseSettings(settings);
        using HttpClient http = new HttpClient(new HttpClientHandler {AllowAutoRedirect = false})
        {Timeout = TimeSpan.FromMinutes(15)};
        ExpiredBuildWindow dialog = new ExpiredBuildWindow();
        bool installing = false;
        using UpdatesSettingsViewModel updates = new UpdatesSettingsViewModel(
            settings,
            DesktopServices.CreateUpdateCatalog(http),
            new MacUpdateInstaller(http, paths),
            () => {
                // Set before dialog.Close so the Closing handler below lets this close through and
                // the window is not closed a second time.
                installing = true;
                dialog.Close();
                InstallAndQuit();
            },
            () => true);
        // An anonymous object is enough here because the dialog binds by the property names
        // Message and Updates; the date renders like "3 March 2025" in local time.
        dialog.DataContext = new {
            Message = $"This build expired on {DesktopBuildExpiration.Policy.ExpirationDateUtc.Value.ToLocalTime():d MMMM yyyy}.",
            Updates = updates
        };
        dialog.Opened += async (_, _) => await updates.CheckForUpdatesAsync();
        dialog.Closing += (_, args) => {
            // Closing is refused while an update operation is running that cannot be cancelled,
            // unless the close comes from the install callback.
            if (!installing && updates.Busy && !updates.CanCancel) {
                args.Cancel = true;
            }
        };
        await dialog.ShowDialog(this);
        if (!installing) {
            Close();
        }
    }
    internal Task<bool> EnsureSetupAsync(IServiceProvider services) {
        _setupServices = services;
        // Only a value that bool.TryParse reads as true counts as completed; a missing or
        // unparsable value means setup has not been done.
        bool completed = bool.TryParse(services.GetRequiredService<IUserSettings>().GetValue("SetupWizardCompleted"), out bool value) && value;
        // Completed with a licence returns true at once; completed without a licence opens the
        // access-only wizard; anything else opens the full wizard.
        return completed && services.GetRequiredService<DesktopLicenseProvider>().GetCurrentLicense() != null
            ? Task.FromResult(true)
            : OpenSetupAsync(completed);
    }
    Task<bool> OpenSetupAsync(bool accessOnly) {
        // A second request while the wizard is open only brings it to the front and shares the
        // pending task.
        if (_setupWindow != null) {
            _setupWindow.Activate();
            return _setupTask!;
        }
        // Without services from EnsureSetupAsync or UseWorkspace, or without General from
        // UseSettings, no wizard can be built.
        if (_setupServices == null || General == null) {
            return Task.FromResult(false);
        }
        SetupWizardWindow window = new SetupWizardWindow();
        _setupWindow = window;
        // A minimized owner is restored before the wizard is shown over it.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        _setupTask = Run();
        return _setupTask;
        async Task<bool> Run() {
            try {
                using SetupWizardViewModel setup = new SetupWizardViewModel(
                    _setupServices,
                    General,
                    token => DeviceArtworkService.SelectAsync(window.StorageProvider, token),
                    accessOnly);
                window.DataContext = setup;
                var logger = _setupServices.GetRequiredService<ILoggerFactory>().CreateLogger("Setup");
                logger.LogInformation(accessOnly ? "Opening licence recovery." : "Opening setup wizard.");
                bool completed = await window.ShowAsync(setup.Flow, this);
                logger.LogInformation("Setup dialog closed. Completed={Completed}", completed);
                return completed;
            } finally {
                // Clearing both fields in finally means the next request creates a fresh window
                // even if the wizard threw.
                _setupWindow = null;
                _setupTask = null;
            }
        }
    }
    /// <summary>
    /// Activates the setup wizard while it is open, otherwise this window.
    /// </summary>
    internal void ActivateCurrentDialogOrWindow() {
        (_setupWindow ?? (WindowBase)this).Activate();
    }
    /// <summary>
    /// Screen content is hidden and preset triggers are stopped while setup runs. They resume only
    /// if this window is still visible and a licence now exists; the wizard's own result is not
    /// consulted. On false, content stays hidden and triggers stay stopped.
    /// </summary>
    internal async Task<bool> RecoverAccessAsync(IServiceProvider services) {
        ScreenHost.IsVisible = false;
        PresetTriggerMonitorService triggers = services.GetRequiredService<PresetTriggerMonitorService>();
        triggers.Stop();
        await EnsureSetupAsync(services);
        if (!IsVisible || services.GetRequiredService<DesktopLicenseProvider>().GetCurrentLicense() == null) {
            return false;
        }
        triggers.Start();
        ScreenHost.IsVisible = true;
        return true;
    }
    internal void ReportIssue(string message) => _failures.ReportFailure(message);

    internal void StartFooter() => _footer.Workspace?.Start();

    /// <summary>
    /// Input hints go first because they are subscribed to the shortcut hints' Changed event.
    /// Nulling each field makes a repeated call do nothing.
    /// </summary>
    void DisposeWorkspaceFooter() {
        _inputHints?.Dispose();
        _inputHints = null;
        _shortcutHints?.Dispose();
        _shortcutHints = null;
        _feedback?.Dispose();
        _feedback = null;
        _footer.Workspace?.Dispose();
        _footer.Workspace = null;
    }
    internal void UseWorkspace(DesktopDeviceService devices, DesktopLicenseProvider license, IDispatcherService dispatcher, IServiceProvider? services = null) {
        _setupServices = services;
        DisposeWorkspaceFooter();
        _presetMenu?.Dispose();
        PresetsNavigation.SetDropdown(null);
        _featureViews?.Dispose();
        _composition?.Dispose();
        _viewModel?.Dispose();
        // Without services, the workspace has only the General section and no feature views,
        // preset menu, feedback or workspace footer.
        _viewModel = new DesktopViewModel(devices, license, dispatcher, services);
        SettingsWorkspaceViewModel workspace = new SettingsWorkspaceViewModel(_viewModel.Navigation, General);
        _viewModel.Settings = workspace;
        audio = new AudioControlView { DataContext = _viewModel };
        settingsShell = new SettingsShell { DataContext = workspace };

        if (services != null) {
            _composition = new SettingsComposition(
                services,
                this,
                _viewModel,
                workspace,
                settingsShell);
        } else {
            // Registers the single General section and maps its view model to a
            // GeneralSettingsView.
            workspace.Register(new SettingsSection("general", "General", "avares://ValsaNia.Mac.Controls/Assets/Settings/settings.png", 0), General);
            settingsShell.DataTemplates.Add(new FuncDataTemplate<GeneralSettingsViewModel>(
                (_, _) => new GeneralSettingsView { DataContext = General },
                false));
        }

        if (services != null) {
            _featureViews = new DesktopFeatureViews(
                services.GetRequiredService<ValsaNia.Contracts.Features.IFeatureViewRegistry<Control>>(),
                _viewModel.Navigation,
                FeatureNavigationHost,
                services.GetRequiredService<DesktopSecondaryModeActivationService>());

            DesktopPresetsService presets = services.GetRequiredService<DesktopPresetsService>();
            _presetMenu = new DesktopPresetMenu(
                presets,
                services.GetRequiredService<GlobalShortcutService>(),
                () => presets.CanExecute,
                id => workspace.Open("Presets", id),
                ReportIssue);
            _presetMenu.RequestClose += PresetsNavigation.CloseDropdown;
            PresetsNavigation.SetDropdown(new PresetDropdownContent { DataContext = _presetMenu });

            JsonUserSettings userSettings = services.GetRequiredService<JsonUserSettings>();
            FeedbackPromptService prompts = services.GetRequiredService<FeedbackPromptService>();
            _feedback = new DesktopFeedback(
                prompts,
                services.GetRequiredService<AppFeedbackClient>(),
                this);
            // _composition is non-null here because the same services check created it above.
            WorkspaceFooter workspaceFooter = new WorkspaceFooter(
                this,
                license,
                _failures,
                services.GetRequiredService<IFooterComponentRegistry<Control>>(),
                prompts,
                _feedback.CreatePanel(false),
                userSettings,
                _composition!.Updates,
                section => workspace.Open(section, null));
            _footer.Workspace = workspaceFooter;
            // The About page gets its own feedback panel, created with true, while the footer's
            // panel above is created with false.
            _composition.About.Feedback = _feedback.CreatePanel(true);
            _composition.About.OpenIssues = _footer.OpenIssues;
            _shortcutHints = new DesktopShortcutHints(
                userSettings,
                services.GetRequiredService<GlobalShortcutService>(),
                _viewModel);
            _inputHints = new FooterInputHints(
                this,
                _shortcutHints.Resolve,
                text => workspaceFooter.Hint = text);
            // Keeps the footer hint text current when shortcut bindings change.
            _shortcutHints.Changed += _inputHints.Refresh;
        }
        _viewModel.Navigation.Navigated += ShowPage;
        DataContext = _viewModel;
        // Shows the current location right away instead of waiting for the next Navigated event.
        ShowPage(_viewModel.Navigation.Current);
    }
    void ShowPage(ValsaNia.Presentation.Navigation.NavigationLocation location) {
        PresetsNavigation.CloseDropdown();
        // A feature location uses its registered view, falling back to the audio view when there
        // is no feature view or no content. Otherwise the section "audio" maps to the audio view,
        // and any other section, such as "general", maps to the settings shell.
        Control content = location.FeatureId != null
            ? _featureViews?.GetContent(location.FeatureId) ?? audio
            : location.Section == "audio" ? audio : settingsShell;
        // Skips reassigning when the same control is already hosted.
        if (!ReferenceEquals(ScreenHost.Content, content)) ScreenHost.Content = content;
    }
    void OnNavigationKey(object? sender, KeyEventArgs e) {
        if (_viewModel == null) {
            return;
        }
        // Modifiers are compared exactly, so Alt+Left or Meta+[ go back, but Alt+Shift+Left does
        // not.
        bool previous = (e.KeyModifiers == KeyModifiers.Alt && e.Key == Key.Left) || (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.OemOpenBrackets);
        bool next = (e.KeyModifiers == KeyModifiers.Alt && e.Key == Key.Right) || (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.OemCloseBrackets);
        if (previous) {
            _viewModel.Back.Execute(null);
            e.Handled = true;
        } else if (next) {
            _viewModel.Forward.Execute(null);
            e.Handled = true;
        } else if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.OemComma) {
            _viewModel.Settings.Open("general", null);
            e.Handled = true;
        }
    }
    void OnNavigationPointer(object? sender, PointerPressedEventArgs e) {
        if (_viewModel == null) {
            return;
        }
        var pointer = e.GetCurrentPoint(this).Properties.PointerUpdateKind;
        // The two extra mouse buttons step back and forward; only the kind of button update is
        // read, not the position.
        if (pointer == PointerUpdateKind.XButton1Pressed) {
            _viewModel.Back.Execute(null);
            e.Handled = true;
        } else if (pointer == PointerUpdateKind.XButton2Pressed) {
            _viewModel.Forward.Execute(null);
            e.Handled = true;
        }
    }
    internal async Task<bool> ConfirmCloseAsync() {
        // A missing view model or settings workspace counts as no unsaved changes, since anything
        // but true passes.
        if (_viewModel?.Settings?.HasUnsavedChanges != true) {
            return true;
        }
        Window dialog = new Window { Title = "Unsaved changes", Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Button cancel = new Button { Content = "Keep editing" }, quit = new Button { Content = "Discard and quit" };
        // Each button closes the dialog with its own result; closing from the title bar gives
        // bool's default, false, which keeps editing.
        cancel.Click += (_, _) => dialog.Close(false); quit.Click += (_, _) => dialog.Close(true);
        dialog.Content = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 18, Children = { new TextBlock { Text = "You have unsaved device or preset changes. Discard them and quit?", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { cancel, quit } } } };
        // Focus starts on the non-destructive choice.
        dialog.Opened += (_, _) => cancel.Focus();
        return await dialog.ShowDialog<bool>(this);
    }

    internal void InstallAndQuit() {
        // The flag is set before Close so it is already true while the window closes.
        InstallingUpdate = true;
        Close();
    }
}
