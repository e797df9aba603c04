/*
 * Builds the main window shell around a failure tracker. The tracker is shared with the footer,
 * which becomes the footer's data context. Tunnel-routed key and pointer handlers are installed
 * for back/forward navigation, and settings appearance is refreshed whenever the window is
 * activated. The nullable fields start empty and are filled later by the setup and workspace
 * methods of the other part of this class. Everything they own is disposed when the window closes.
 */
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using ValsaNia.Desktop.Settings;
using ValsaNia.Desktop.Views;
using ValsaNia.Desktop.Setup;
using ValsaNia.Features.ErrorHandling.Services;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Mac.Controls.Behaviors;
using ValsaNia.Mac.Controls.Footer;
using ValsaNia.Mac.Controls.Navigation;
using ValsaNia.Mac.Controls.Setup;
using ValsaNia.Mac.Controls.Settings;
using ValsaNia.Presentation.Settings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ValsaNia.Desktop;

public partial class MainWindow : Window {
    internal GeneralSettingsViewModel? General { get; private set; }
    DesktopViewModel? _viewModel;
    SettingsComposition? _composition;
    AudioControlView? audio;
    IServiceProvider? _setupServices;
    SetupWizardWindow? _setupWindow;
    /// <summary>
    /// Holds the task of the setup wizard that is open, so every caller during that time awaits the
    /// same result; it is cleared together with _setupWindow when the wizard finishes.
    /// </summary>
    Task<bool>? _setupTask;
    SettingsShell? settingsShell;
    DesktopFeatureViews? _featureViews;
    DesktopPresetMenu? _presetMenu;
    readonly IOperationFailureTracker _failures;
    readonly DesktopFooter _footer;
    DesktopFeedback? _feedback;
    FooterInputHints? _inputHints;
    DesktopShortcutHints? _shortcutHints;
    /// <summary>
    /// Set only by InstallAndQuit, just before the window is closed.
    /// </summary>
    internal bool InstallingUpdate { get; private set; }

    /// <summary>
    /// The parameterless form creates its own tracker, while the internal overload lets a caller
    /// supply one to share.
    /// </summary>
    public MainWindow() : this(new OperationFailureTracker()) {
    }
    internal MainWindow(IOperationFailureTracker failures) {
        InitializeComponent();
        _failures = failures;
        _footer = new DesktopFooter(this, failures);
        Footer.DataContext = _footer;
        if (OperatingSystem.IsWindows()) {
            Title += " (Mac version)";
        }
        PresetsNavigation.SetHeader("Presets", "M3,14 L3,9.5 M3,7 L3,2 M8,14 L8,8 M8,5.5 L8,2 M13,14 L13,11 M13,8.5 L13,2 M1.5,9.5 L4.5,9.5 M6.5,5.5 L9.5,5.5 M11.5,11 L14.5,11");
        PresetsNavigation.DropdownOpening += () => _presetMenu?.Refresh();
        // Tunnel routing lets the window see keys and pointer presses before child controls do, so
        // marking them handled here keeps the navigation shortcuts from reaching a focused child.
        AddHandler(KeyDownEvent, OnNavigationKey, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnNavigationPointer, RoutingStrategies.Tunnel);
        Activated += (_, _) => _viewModel?.Settings?.RefreshAppearance();
        // Teardown follows the same order as UseWorkspace: footer pieces first, then menu, feature
        // views and composition, with the view model last.
        Closed += (_, _) => {
            DisposeWorkspaceFooter();
            _footer.Dispose();
            _presetMenu?.Dispose();
            _featureViews?.Dispose();
            _composition?.Dispose();
            _viewModel?.Dispose();
        };
    }

}
