/*
 * Builds the desktop settings window's pages and keeps the global shortcut list in step with
 * application state. The constructor resolves services, creates each page's view model, registers
 * it with the workspace under a page id and sort order, and binds it to a prebuilt view. It then
 * subscribes to preset, licence and command-registry changes. Each handler posts a full rebuild of
 * the shortcut actions to the UI thread, and the licence handler also refreshes the pages whose
 * access depends on it. Dispose stops further rebuilds and detaches those handlers.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Mac.Controls.Settings;
using ValsaNia.Presentation.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ValsaNia.Desktop.Settings;

internal sealed class SettingsComposition : IDisposable
{
    private readonly MainWindow window;
    private readonly DesktopViewModel desktop;
    private readonly SettingsWorkspaceViewModel workspace;
    private readonly DesktopLicenseProvider license;
    private readonly LicenseEntryViewModel licenseEntry;
    private readonly DeviceSettingsViewModel deviceSettings;
    private readonly HeosSettingsViewModel heos;
    private readonly GlobalShortcutService shortcuts;
    private readonly PluginSettingsComposition pluginSettings;
    private readonly ICommandRegistry commandRegistry;
    private readonly ICommandService commandService;
    private readonly ValsaNia.Contracts.Features.Entitlement.IEntitlementService entitlements;
    private readonly DesktopPresetsService presets;
    private PresetsSettingsViewModel presetSettings;
    private readonly HotkeysSettingsViewModel hotkeys;

    public UpdatesSettingsViewModel Updates { get; }

    public AboutSettingsViewModel About { get; }

    private bool disposed;

    public SettingsComposition(
        IServiceProvider services,
        MainWindow window,
        DesktopViewModel desktop,
        SettingsWorkspaceViewModel workspace,
        SettingsShell shell)
    {
        this.window = window;
        this.desktop = desktop;
        this.workspace = workspace;
        license = services.GetRequiredService<DesktopLicenseProvider>();
        licenseEntry = new LicenseEntryViewModel(license, services.GetRequiredService<IDispatcherService>());
        var settings = services.GetRequiredService<IUserSettings>();
        var devices = services.GetRequiredService<IFavoriteDevicesService>();
        shortcuts = services.GetRequiredService<GlobalShortcutService>();
        commandRegistry = services.GetRequiredService<ICommandRegistry>();
        commandService = services.GetRequiredService<ICommandService>();
        entitlements = services.GetRequiredService<ValsaNia.Contracts.Features.Entitlement.IEntitlementService>();
        commandRegistry.Changed += CommandsChanged;
        presets = services.GetRequiredService<DesktopPresetsService>();
        hotkeys = new HotkeysSettingsViewModel(shortcuts);
        deviceSettings = new(
            desktop,
            devices,
            services.GetRequiredService<IDeviceControlEntitlementService>(),
            license,
            services.GetRequiredService<DesktopDeviceService>(),
            services.GetRequiredService<DeviceConfiguration>(),
            services.GetRequiredService<IProductInformationCatalog>(),
            services.GetRequiredService<DeviceArtworkService>(),
            settings,
            token => DeviceArtworkService.SelectAsync(window.StorageProvider, token),
            id => workspace.Open("favorite-devices", id),
            services.GetRequiredService<ILogger<DeviceSettingsViewModel>>(),
            services.GetRequiredService<IAudioComponentManager>(),
            services.GetRequiredService<INotificationService>());
        var presetLibrary = new PresetDeviceChoices(
            services.GetRequiredService<IAudioComponentRegistry>(),
            services.GetRequiredService<IAudioComponentManager>(),
            services.GetRequiredService<IAudioComponentCapabilitiesResolver>());
        presetSettings = new(presets, devices, id => workspace.Open("Presets", id), presetLibrary);
        // Deleting a preset also drops its navigation context from the "Presets" page, so the
        // workspace is not left pointing at a preset that no longer exists.
        presetSettings.Deleted += id => workspace.Navigation.RemoveContext("Presets", id);
        About = new AboutSettingsViewModel(
            settings,
            services.GetRequiredService<IUserIdentityService>(),
            services.GetRequiredService<DesktopPaths>(),
            DesktopLinks.OpenAsync,
            async text =>
                await (window.Clipboard?.SetTextAsync(text) ??
                    throw new InvalidOperationException("The clipboard is unavailable.")));
        Updates = new(
            settings,
            services.GetRequiredService<PlatformUpdateCatalog>(),
            services.GetRequiredService<IDesktopUpdateInstaller>(),
            window.InstallAndQuit,
            () => !workspace.HasUnsavedChanges);
        heos = new(services.GetRequiredService<IFeatureManager>());

        // Registers one page. The view gets the model as its data context, and the workspace gets
        // a descriptor built from id, title, icon, order and rotation. The shell gets a template
        // whose match test is reference equality with this model, so the shared view is returned
        // only for this exact instance.
        void add(string id, string title, string icon, int order, object model, Control view, double iconRotation = 0)
        {
            view.DataContext = model;
            workspace.Register(new(id, title, icon, order, default, iconRotation), model);
            shell.DataTemplates.Add(new FuncDataTemplate<object>(value => value == model, (_, _) => view));
        }

        add("heos", "HEOS", "avares://ValsaNia/Assets/Settings/heos-logo.png", 110, heos, new HeosSettingsView());
        add("general", "General", "avares://ValsaNia.Mac.Controls/Assets/Settings/settings.png", 0, workspace.General, new GeneralSettingsView());
        add("hotkeys", "Hotkeys", "avares://ValsaNia.Mac.Controls/Assets/Settings/keyboard.png", 1, hotkeys, new HotkeysSettingsView());
        add("favorite-devices", "Devices", "avares://ValsaNia.Mac.Controls/Assets/Settings/star.png", 2, deviceSettings, new DevicesSettingsView());
        add("Presets", "Presets", "avares://ValsaNia.Mac.Controls/Assets/Settings/Presets.png", 3, presetSettings, new PresetsSettingsView());
        add("license", "Licence", "avares://ValsaNia.Mac.Controls/Assets/Settings/license.png", -3, licenseEntry, new LicenseSettingsView());
        add("updates", "Updates", "avares://ValsaNia.Mac.Controls/Assets/Settings/update.png", -2, Updates, new UpdatesSettingsView(), 180);
        add("about", "About", "avares://ValsaNia.Mac.Controls/Assets/Settings/info.png", -1, About, new AboutSettingsView());
        pluginSettings = new(
            services.GetRequiredService<IPluginSettingsRegistry<Control>>(),
            workspace);
        presets.PresetsChanged += PresetsChanged;
        license.Changed += LicenseChanged;
        // Builds the initial shortcut list once all sources are ready; the subscribed handlers
        // only cover later changes.
        RefreshShortcuts();
    }

    /// <summary>
    /// Posted to the UI thread, so the page refreshes and the shortcut rebuild run there whichever
    /// thread raised the licence event.
    /// </summary>
    private void LicenseChanged() => Dispatcher.UIThread.Post(() =>
    {
        presetSettings.Refresh();
        // The licence may open or close hotkey commands, so the action list is rebuilt.
        RefreshShortcuts();
        deviceSettings.RefreshAccess();
        heos.Refresh();
    });

    /// <summary>
    /// Both handlers only queue a rebuild. Several changes in a row each post one, and each rebuild
    /// replaces the whole action list.
    /// </summary>
    private void PresetsChanged(object sender, EventArgs e) => Dispatcher.UIThread.Post(RefreshShortcuts);

    private void CommandsChanged() => Dispatcher.UIThread.Post(RefreshShortcuts);

    private void RefreshShortcuts()
    {
        // Posted rebuilds can still run after Dispose, so this check keeps them from touching the
        // disposed shortcut service.
        if (disposed)
        {
            return;
        }

        // The list is rebuilt from scratch on every call and then handed to the shortcut service.
        // It holds two window actions, six playback actions, one action per preset and one per
        // eligible registered command, in that order.
        var actions = new List<GlobalShortcutAction>
        {
            new("show-window", "Show HiFi Control", "Application", () =>
            {
                // Restoring the normal window state after Show brings back a minimised window
                // before it is activated.
                window.Show();
                window.WindowState = WindowState.Normal;
                window.Activate();
            }, () => true),
            new("open-settings", "Open Settings", "Application", () =>
            {
                window.Show();
                window.Activate();
                workspace.Open("general", null);
            }, () => true)
        };

        // Wraps a desktop view model command. Availability is asked of the command each time, so a
        // shortcut follows the command's own enabled state.
        void add(string id, string name, System.Windows.Input.ICommand command) => actions.Add(new(
            id,
            name,
            "Audio Control",
            () => command.Execute(null),
            () => command.CanExecute(null)));

        add("volume-down", "Volume down", desktop.VolumeDown);
        add("volume-up", "Volume up", desktop.VolumeUp);
        add("mute", "Mute / unmute", desktop.Mute);
        add("play-pause", "Play / pause", desktop.PlayPause);
        add("previous", "Previous track", desktop.Previous);
        add("next", "Next track", desktop.Next);
        foreach (var preset in presets.GetPresets())
        {
            actions.Add(new(
                "preset:" + preset.Id,
                "Run preset: " + preset.Name,
                "Presets",
                async () =>
                {
                    try
                    {
                        // Looks the preset up again by id at run time. A preset deleted since the
                        // list was built does nothing, and an edited one runs its current
                        // definition.
                        var current = presets.GetPresets().FirstOrDefault(item => item.Id == preset.Id);
                        if (current is null)
                        {
                            return;
                        }

                        var result = await presets.ExecutePreset(current);
                        if (result.HasErrors)
                        {
                            // All error messages are joined into one report; for example, two
                            // errors "A" and "B" become "A; B".
                            window.ReportIssue(string.Join("; ", result.Errors.Select(error => error.Message)));
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure while running the preset is shown through the window instead
                        // of escaping the hotkey callback.
                        window.ReportIssue(exception.Message);
                    }
                },
                () => presets.CanExecute));
        }

        // A hotkey command that the licence gives a switched-off hotkey entitlement is not offered.
        foreach (var command in commandRegistry.GetAllCommands().OfType<IBindableCommand>().Where(item => item is not IHotkeyCommand hotkey
            || entitlements.GetEntitlementsOfCurrentUser().OfType<ValsaNia.Contracts.Features.Entitlement.CommandHotkeyEntitlement>()
                .FirstOrDefault(entitlement => entitlement.CommandKey == hotkey.Key)?.Value != false))
        {
            // The filter keeps every non-hotkey command. A hotkey command is dropped only when an
            // entitlement with its key exists and has Value false. With no matching entitlement
            // the null-conditional yields null, which is not false, so the command stays. Each
            // kept command is enabled only while a licence exists and the registry still finds its
            // id.
            actions.Add(new(
                "command:" + command.Id,
                command.DisplayName,
                command.CategoryDisplayName,
                async () => await commandService.ExecuteCommand(command, CommandInvocationSource.Hotkey),
                () => license.GetCurrentLicense() is not null && commandRegistry.FindCommand(command.Id) is not null));
        }
        // The hotkeys page, built over the same shortcut service, is refreshed only after the
        // service holds the new list.
        shortcuts.SetActions(actions);
        hotkeys.Refresh();
    }

    public void Dispose()
    {
        // Set first so that any rebuild already posted to the UI thread returns early instead of
        // using the services disposed below.
        disposed = true;
        Updates.Dispose();
        pluginSettings.Dispose();
        // Detaching the three change handlers stops new rebuilds from being posted.
        commandRegistry.Changed -= CommandsChanged;
        license.Changed -= LicenseChanged;
        presets.PresetsChanged -= PresetsChanged;
        licenseEntry.Dispose();
        shortcuts.Dispose();
    }
}
