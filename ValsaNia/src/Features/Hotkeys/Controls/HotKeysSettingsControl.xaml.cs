/*
 * Shows the hotkey settings page and edits the hotkey configuration through
 * `IHotkeyConfigurationService`. Bindings are sorted into category groups and narrowed by a text
 * filter. Clicking an entitled binding opens a modal recording dialog. If the new combination is
 * already held by another binding, the user is asked to confirm, and the other binding is cleared
 * before the new one is stored. The control never redraws itself right after an edit. Instead it
 * rebuilds the list when a `HotkeyConfigurationChanged` notification arrives. While the recording
 * dialog is open, `SpecialInputDevicePressed` key codes are forwarded to it, and
 * `HotkeyRecordingStateChanged` is announced before and after each recording.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Hotkeys.Notifications;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.Settings.Controls;
using ModifierKeys = ValsaNia.Contracts.Features.Commands.ModifierKeys;

namespace ValsaNia.Features.Hotkeys.Controls;

/// <summary>
/// Interaction logic for HotKeysSettingsControl.xaml
/// </summary>
public partial class HotKeysSettingsControl : INotificationListner<HotkeyConfigurationChanged>,
    INotificationListner<SpecialInputDevicePressed>, IBreadcrumbAware
{
    private readonly IHotkeyConfigurationService _configurationService;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IMainWindowStub _mainWindowStub;
    private readonly INotificationService _notificationService;
    private ListCollectionView? _bindingsView;
    private SettingsPane? _settingsPane;
    private HotkeyRecordingDialog? _recordingDialog;

    /// <summary>
    /// Sets the order of the category groups. A category not in this list sorts after all listed
    /// ones, because `RefreshBindings` gives it int.MaxValue.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "Player controls",
        "Amplifier controls",
        "Amplifier sound controls",
        "Amplifier selection",
        "Player selection",
        "Dirac Live",
        "Presets"
    ];

    /// <summary>
    /// Keeps the pane so that `HandleNotification` can show its saved notice after each
    /// configuration change.
    /// </summary>
    public void SetBreadcrumbService(SettingsPane settingsPane)
    {
        _settingsPane = settingsPane;
    }

    /// <summary>
    /// Holds the binding being recorded, and only while `StartRecording` runs. It is set to null on
    /// every exit path that is not an exception.
    /// </summary>
    private HotkeyBinding? _recordingBinding;

    public HotKeysSettingsControl(IServiceProvider services, IDispatcherService dispatcherService,
        IMainWindowStub mainWindowStub, INotificationService notificationService)
    {
        _configurationService = services.GetRequiredService<IHotkeyConfigurationService>();
        _externalUrlService = services.GetRequiredService<IExternalUrlService>();
        _dispatcherService = dispatcherService;
        _mainWindowStub = mainWindowStub;
        _notificationService = notificationService;
        // `InitializeComponent` has to run before `LoadSettings`, because `LoadSettings` writes to
        // the toggle, the list panel and the hint panel that the XAML creates.
        InitializeComponent();
        LoadSettings();
        _notificationService.RegisterListener(this, false);
        // The settings are read again whenever the main window raises Loaded, not only at
        // construction.
        _mainWindowStub.Loaded += _ => LoadSettings();
    }

    private void LoadSettings()
    {
        EnableHotkeysToggle.IsChecked = _configurationService.AreHotkeysEnabled;
        RefreshBindings();
    }

    /// <summary>
    /// Builds a fresh view on every call. For example, a "Presets" binding sorts at index 6, and an
    /// unlisted category such as "Other" gets int.MaxValue and lands after it. Ties within a
    /// category are ordered by display name.
    /// </summary>
    private void RefreshBindings()
    {
        var bindings = _configurationService.GetAllBindingsIncludingNonEntitled();
        var sortedBindings = bindings
            .OrderBy(b =>
            {
                var index = Array.IndexOf(CategoryOrder, b.CategoryDisplayName);
                return index >= 0 ? index : int.MaxValue;
            })
            .ThenBy(b => b.DisplayName)
            .ToList();
        var bindingsView = new ListCollectionView(sortedBindings);
        bindingsView.GroupDescriptions?.Add(new PropertyGroupDescription("CategoryDisplayName"));
        _bindingsView = bindingsView;
        // The filter is applied before `ItemsSource` is set. This keeps the current filter text in
        // force across rebuilds.
        ApplyFilter();
        HotkeyBindingsPanel.ItemsSource = bindingsView;

        // The upgrade hint appears when at least one binding is not entitled. This is why the list
        // includes non-entitled bindings.
        var hasNonEntitledBindings = bindings.Any(b => !b.IsEntitled);
        UpgradeHintPanel.Visibility = hasNonEntitledBindings ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Returns early until `RefreshBindings` has created a view. An empty or whitespace-only text
    /// removes the filter entirely.
    /// </summary>
    private void ApplyFilter()
    {
        if (_bindingsView == null)
        {
            return;
        }

        var filterText = FilterTextBox?.Text?.Trim();
        if (string.IsNullOrEmpty(filterText))
        {
            _bindingsView.Filter = null;
            return;
        }

        // A binding passes if its name, category or hotkey text contains the trimmed input,
        // ignoring case. For example, "pres" matches every binding in "Presets". Items that are
        // not `HotkeyBinding` are hidden.
        _bindingsView.Filter = item =>
        {
            if (item is not HotkeyBinding binding)
            {
                return false;
            }

            return binding.DisplayName.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                   || binding.CategoryDisplayName.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                   || binding.DisplayString.Contains(filterText, StringComparison.OrdinalIgnoreCase);
        };
    }

    private void EnableHotkeysToggle_Checked(object sender, RoutedEventArgs e)
    {
        _configurationService.SetHotkeysEnabled(true);
    }

    private void EnableHotkeysToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        _configurationService.SetHotkeysEnabled(false);
    }

    /// <summary>
    /// Bindings that are not entitled ignore clicks. Recording is queued on the dispatcher so the
    /// mouse handler returns before the modal dialog blocks.
    /// </summary>
    private void HotkeyDisplay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: HotkeyBinding binding })
        {
            if (!binding.IsEntitled)
            {
                return;
            }

            _dispatcherService.InvokeAsync(() => StartRecording(binding));
        }
    }

    private void StartRecording(HotkeyBinding binding)
    {
        _recordingBinding = binding;
        // The recording state is announced before the dialog opens, and the finally block always
        // announces its end, even when the user declines or a dialog throws.
        _notificationService.Notify(new HotkeyRecordingStateChanged { IsRecording = true });

        try
        {
            var dialog = new HotkeyRecordingDialog
            {
                ActionDisplayName = binding.DisplayName,
                Owner = Window.GetWindow(this)
            };
            _recordingDialog = dialog;

            // Blocks until the dialog sets `DialogResult`. `_recordingDialog` is non-null only
            // during this call, which is the only time special input keys are delivered.
            var dialogResult = dialog.ShowDialog();
            _recordingDialog = null;

            if (dialogResult == true && _recordingBinding != null)
            {
                var newModifiers = dialog.RecordedModifiers;
                var newKey = dialog.RecordedKey;

                // Searches `GetBindings` for a different command that already holds exactly these
                // modifiers and this key, skipping bindings that have no hotkey. For example,
                // recording Ctrl+P for A while B holds Ctrl+P finds B.
                var conflictingBinding = _configurationService.GetBindings()
                    .FirstOrDefault(b => b.Command.Key != _recordingBinding.Command.Key
                        && b.HasHotkey
                        && b.Modifiers == newModifiers
                        && b.Key == newKey);

                if (conflictingBinding != null)
                {
                    var confirmDialog = new HotkeyReassignConfirmDialog
                    {
                        HotkeyDisplayString = FormatHotkey(newModifiers, newKey),
                        CurrentAction = conflictingBinding.DisplayName,
                        NewAction = _recordingBinding.DisplayName,
                        Owner = Window.GetWindow(this)
                    };

                    // Declining the reassignment leaves both bindings unchanged.
                    if (confirmDialog.ShowDialog() != true)
                    {
                        _recordingBinding = null;
                        return;
                    }

                    // The old holder is cleared first, so afterwards only the recorded binding
                    // carries the combination.
                    _configurationService.ClearBinding(conflictingBinding.Command.Key);
                }

                _configurationService.UpdateBinding(_recordingBinding.Command.Key, newModifiers, newKey);
            }
        }
        finally
        {
            _notificationService.Notify(new HotkeyRecordingStateChanged { IsRecording = false });
        }

        _recordingBinding = null;
    }

    /// <summary>
    /// Builds a throwaway binding with a null command only to reuse its `DisplayString` formatting.
    /// Its command is never touched here.
    /// </summary>
    private static string FormatHotkey(ModifierKeys modifiers, uint key)
    {
        var tempBinding = new HotkeyBinding(null!, modifiers, key, string.Empty, true);
        return tempBinding.DisplayString;
    }

    /// <summary>
    /// This and the reset handlers only change the configuration. The list redraws when the
    /// resulting `HotkeyConfigurationChanged` notification arrives.
    /// </summary>
    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: HotkeyBinding binding })
        {
            _configurationService.ClearBinding(binding.Command.Key);
        }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: HotkeyBinding binding })
        {
            _configurationService.ResetToDefault(binding.Command.Key);
        }
    }

    private void ResetAllButton_Click(object sender, RoutedEventArgs e)
    {
        _configurationService.ResetAllToDefaults();
    }

    /// <summary>
    /// Runs the rebuild synchronously on the UI thread, because the notification may arrive on
    /// another thread. It then returns an already completed task.
    /// </summary>
    public Task HandleNotification(HotkeyConfigurationChanged notification)
    {
        Dispatcher.Invoke(() =>
        {
            RefreshBindings();
            _settingsPane?.ShowSavedNotification();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Presses that arrive while no recording dialog is open are dropped by the null-conditional
    /// call.
    /// </summary>
    public Task HandleNotification(SpecialInputDevicePressed notification)
    {
        Dispatcher.Invoke(() =>
        {
            _recordingDialog?.AcceptSpecialInputKey(notification.VirtualKeyCode);
        });
        return Task.CompletedTask;
    }
    
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // The service opens the link and receives the "hotkeys_upgrade" tag. Marking the event
        // handled stops the hyperlink's own navigation.
        _externalUrlService.OpenUrl(e.Uri, "hotkeys_upgrade");
        e.Handled = true;
    }
}
