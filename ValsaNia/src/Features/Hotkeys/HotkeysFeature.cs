/*
 * Registers keyboard shortcuts with Windows against the main window's handle once that window
 * loads, and runs the bound command when a WM_HOTKEY message arrives carrying one of its
 * registered ids. Bindings whose key code is 256 or more are kept in a separate map and are run
 * from special-input-device notifications instead. Configuration-change and recording-state
 * notifications rebuild the registrations on the dispatcher thread. While a recording is in
 * progress, incoming hotkeys and special input are ignored. Activation adds a settings tab, and
 * deactivation removes the tab, the listener, the registrations and the message hook.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Hotkeys.Controls;
using ValsaNia.Features.Hotkeys.Notifications;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Resources;
using ValsaNia.Utilities;
using System;
using HotkeyConfigurationChanged = ValsaNia.Features.Hotkeys.Notifications.HotkeyConfigurationChanged;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.Hotkeys;

/// <summary>
/// Feature that allows users to register system-wide hotkeys that control media playback,
/// volume, device switching, and other actions regardless of which application is focused.
/// </summary>
internal partial class HotkeysFeature : IFeature,
    INotificationListner<HotkeyConfigurationChanged>,
    INotificationListner<SpecialInputDevicePressed>,
    INotificationListner<HotkeyRecordingStateChanged>
{
    private readonly HotKeysSettingsControl _settingsControl;
    private readonly IHotkeyConfigurationService _configurationService;
    private readonly ICommandService _commandService;
    private readonly INotificationService _notificationService;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    /// <summary>
    /// Maps each id passed to RegisterHotKey to its command. Only ids whose registration succeeded
    /// are added, so a WM_HOTKEY carrying any other id is ignored.
    /// </summary>
    private readonly Dictionary<int, IHotkeyCommand> _registeredHotkeys;
    /// <summary>
    /// Keyed by codes of 256 or more, which never go through RegisterHotKey.
    /// </summary>
    private readonly Dictionary<uint, IHotkeyCommand> _specialInputBindings;
    private WindowMessageHandler? _messageHandler;
    /// <summary>
    /// Stays IntPtr.Zero until the main window has loaded; the configuration-change handler checks
    /// for this.
    /// </summary>
    private IntPtr _hwnd;
    private bool _isRecording;
    /// <summary>
    /// Restarts at 100 on every full registration, so ids run 100, 101 and so on in binding order,
    /// with numpad twins taking extra ids.
    /// </summary>
    private int _nextHotkeyId;

    public string DisplayName => "System wide hotkeys";

    public HotkeysFeature(HotKeysSettingsControl settingsControl,
                          IHotkeyConfigurationService configurationService,
                          IMainWindowStub mainWindowStub,
                          ICommandService commandService,
                          INotificationService notificationService,
                          ISettingsTabRegistry settingsTabRegistry)
    {
        _registeredHotkeys = new Dictionary<int, IHotkeyCommand>();
        _specialInputBindings = new Dictionary<uint, IHotkeyCommand>();
        _nextHotkeyId = 100;
        _settingsControl = settingsControl;
        _configurationService = configurationService;
        _commandService = commandService;
        _notificationService = notificationService;
        _settingsTabRegistry = settingsTabRegistry;

        // Registration waits for the window because RegisterHotKey needs its handle.
        mainWindowStub.Loaded += MainWindowStub_Loaded;
        _notificationService.RegisterListener(this);
    }

    private void MainWindowStub_Loaded(Window mainWindow)
    {
        // The handle must be set before the message handler hooks it and before RegisterHotKey
        // uses it.
        _hwnd = new WindowInteropHelper(mainWindow).Handle;
        SetupMessageHandler();
        RegisterHotkeys();
    }

    public void RegisterHotkeys()
    {
        // Returns before touching either map or the id counter.
        if (!_configurationService.AreHotkeysEnabled)
        {
            return;
        }

        try
        {
            // Only the local maps and counter are reset here; releasing the Windows registrations
            // is UnregisterHotkeys' job, which the re-registration paths call first.
            _registeredHotkeys.Clear();
            _specialInputBindings.Clear();
            _nextHotkeyId = 100;

            var bindings = _configurationService.GetBindings();

            // An exception ends the loop: bindings already registered stay, and the rest are
            // skipped.
            foreach (var binding in bindings)
            {
                RegisterHotkeyBinding(binding);
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void RegisterHotkeyBinding(HotkeyBinding binding)
    {
        if (!binding.HasHotkey)
        {
            return;
        }

        // The modifiers enum value is passed as-is as the RegisterHotKey modifier flags.
        var modifierFlags = (uint)binding.Modifiers;
        // HasHotkey was checked above, so Key is taken as present.
        var primaryKey = binding.Key!.Value;

        // Codes beyond the virtual-key range come from special input devices and cannot be registered with Windows' RegisterHotKey API
        if (primaryKey >= 256)
        {
            // A later binding with the same code replaces the earlier one.
            _specialInputBindings[primaryKey] = binding.Command;
            return;
        }

        // Register the primary key
        var hotkeyId = _nextHotkeyId++;
        // The id is consumed even when this returns false, and the binding is then not stored.
        if (WindowsImports.RegisterHotKey(_hwnd, hotkeyId, modifierFlags, primaryKey))
        {
            _registeredHotkeys[hotkeyId] = binding.Command;
        }

        // Register numpad equivalents automatically so users can use either key
        // VK_OEM_PLUS (187) -> VK_ADD (107)
        if (primaryKey == WindowsApiConstants.VK_OEM_PLUS)
        {
            // Example: a Ctrl plus VK_OEM_PLUS binding registered as id 100 also registers Ctrl
            // plus VK_ADD as id 101, and both ids map to the same command.
            var numpadId = _nextHotkeyId++;
            if (WindowsImports.RegisterHotKey(_hwnd, numpadId, modifierFlags, WindowsApiConstants.VK_ADD))
            {
                _registeredHotkeys[numpadId] = binding.Command;
            }
        }
        // VK_OEM_MINUS (189) -> VK_SUBTRACT (109)
        else if (primaryKey == WindowsApiConstants.VK_OEM_MINUS)
        {
            var numpadId = _nextHotkeyId++;
            if (WindowsImports.RegisterHotKey(_hwnd, numpadId, modifierFlags, WindowsApiConstants.VK_SUBTRACT))
            {
                _registeredHotkeys[numpadId] = binding.Command;
            }
        }
    }

    public void UnregisterHotkeys()
    {
        try
        {
            // Clearing happens after the loop, because changing the dictionary during enumeration
            // would throw.
            foreach (var hotkeyId in _registeredHotkeys.Keys)
            {
                WindowsImports.UnregisterHotKey(_hwnd, hotkeyId);
            }

            _registeredHotkeys.Clear();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void SetupMessageHandler()
    {
        // dispose the existing handler if already exist
        if (_messageHandler != null)
        {
            // Detaching before disposing stops the old handler from calling OnWindowMessage.
            _messageHandler.WindowMessage -= OnWindowMessage;
            _messageHandler.Dispose();
        }

        _messageHandler = new WindowMessageHandler(_hwnd);
        _messageHandler.WindowMessage += OnWindowMessage;
    }

    private async void OnWindowMessage(object? sender, WindowMessageEventArgs e)
    {
        // The handler receives every window message, not only hotkeys.
        if (e.MessageId != WindowsApiConstants.WM_HOTKEY)
        {
            return;
        }

        // skip hotkey execution while recording
        if (_isRecording)
        {
            return;
        }

        // For WM_HOTKEY, wParam carries the id that was given to RegisterHotKey.
        var hotkeyId = (int)e.WParam;

        if (!_registeredHotkeys.TryGetValue(hotkeyId, out var command))
        {
            return;
        }

        // Set only for ids this feature owns, and before the await, so the caller sees it
        // synchronously.
        e.Handled = true;

        await _commandService.ExecuteCommand(command, CommandInvocationSource.Hotkey);
    }

    public Task ActivateAsync()
    {
        var keyboardIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/keyboard.png"));
        // Registers the tab with sort position 1, using the same id that DeactivateAsync
        // unregisters.
        _settingsTabRegistry.RegisterTab(keyboardIcon, nameof(ResourcesHiFi.Hotkeys), HotkeySettingsTabId, 1, _settingsControl);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab(HotkeySettingsTabId);
        _notificationService.UnregisterListener(this);
        // Releases the Windows registrations while the handle is still the one they were
        // registered against.
        UnregisterHotkeys();

        // cleanup message handler
        if (_messageHandler != null)
        {
            _messageHandler.WindowMessage -= OnWindowMessage;
            _messageHandler.Dispose();
            _messageHandler = null;
        }

        return Task.CompletedTask;
    }

    public Task HandleNotification(HotkeyConfigurationChanged notification)
    {
        // ignore configuration changes that arrive before the main window handle is available
        if (_hwnd == IntPtr.Zero)
        {
            return Task.CompletedTask;
        }

        // skip re-registration while recording
        if (_isRecording)
        {
            return Task.CompletedTask;
        }

        // Invoke blocks until the rebuild finishes on the dispatcher thread, which owns the window
        // the hotkeys are tied to.
        Application.Current.Dispatcher.Invoke(() =>
        {
            UnregisterHotkeys();
            RegisterHotkeys();
        });

        return Task.CompletedTask;
    }

    public async Task HandleNotification(SpecialInputDevicePressed notification)
    {
        // Same enabled check as RegisterHotkeys, read at press time.
        if (!_configurationService.AreHotkeysEnabled)
        {
            return;
        }

        // skip execution while recording a hotkey
        if (_isRecording)
        {
            return;
        }

        // Looks up the device's code among the bindings stored at or above 256.
        if (!_specialInputBindings.TryGetValue(notification.VirtualKeyCode, out var command))
        {
            return;
        }

        await _commandService.ExecuteCommand(command, CommandInvocationSource.SpecialInput);
    }

    public Task HandleNotification(HotkeyRecordingStateChanged notification)
    {
        // Set before the dispatcher call, so both hotkey paths start ignoring input immediately.
        _isRecording = notification.IsRecording;

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (notification.IsRecording)
            {
                // unregister all hotkeys to prevent interference during recording
                UnregisterHotkeys();
            }
            else
            {
                // re-register hotkeys after recording completes
                UnregisterHotkeys();
                // Unregistering first releases the old ids with Windows before numbering restarts
                // at 100.
                RegisterHotkeys();
            }
        });

        return Task.CompletedTask;
    }
}
