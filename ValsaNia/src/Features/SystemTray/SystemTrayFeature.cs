/*
 * Ties the main window to the Windows shell once it has loaded: a tray icon with a context menu, a
 * Quit item in the system menu, a Quit jump-list task, a window message hook and a listener for a
 * named quit event. Every exit path ends in RequestExit, whose IsClosing flag lets the exit
 * command run only once. Minimize can hide the window depending on a user setting, and volume
 * notifications swap the tray icon between its normal and muted images.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Utilities;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Features.Settings;

namespace ValsaNia.Features.SystemTray
{
    internal partial class SystemTrayFeature : ISystemTrayFeature, INotificationListner<VolumeChangedNotification>
    {
        public string DisplayName => "System tray";

        /// <summary>
        /// Only loads icons and stores dependencies here; all shell setup waits for Loaded because
        /// it needs a valid window handle.
        /// </summary>
        public SystemTrayFeature(IMainWindowStub mainWindowStub, ICommandService commandService, INotificationService notificationService, IUserSettings userSettings)
        {
            _defaultIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/valsania-logo.ico"));
            _mutedIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/mute.ico"));

            _mainWindowStub = mainWindowStub;
            _commandService = commandService;
            _userSettings = userSettings;
            _mainWindowStub.Loaded += MainWindowStub_Loaded;

            notificationService.RegisterListener(this, true);
        }

        private void MainWindowStub_Loaded(Window mainWindow)
        {
            _mainWindow = mainWindow;
            // The handle must be taken before the setup calls below, since the system menu, the
            // message hook and show/hide all use it.
            _windowHandle = new WindowInteropHelper(mainWindow).Handle;

            SetupTrayIcon();
            SetupSystemMenu();
            SetupJumpList();
            SetupWindowMessageHandler();
            StartQuitSignalListener();
        }

        public Task ActivateAsync()
        {
            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Repeated calls return here, so each resource is released once.
            if (_isDisposed)
                return;

            // Cancelling ends the quit listener's loop within one 500 ms wait slice.
            _quitListenerCts?.Cancel();
            _quitListenerCts?.Dispose();
            _quitEvent?.Dispose();
            _trayIcon?.Dispose();
            _trayIcon = null;

            _messageHandler?.Dispose();
            _messageHandler = null;

            _isDisposed = true;
        }

        public event EventHandler? ShowWindowRequested;

        private void SetupTrayIcon()
        {
            try
            {
                _trayIcon = new TaskbarIcon
                {
                    ToolTipText = "HiFi Control - Click to show/hide",
                    IconSource = _defaultIcon
                };

                _trayIcon.TrayLeftMouseDown += (_, _) => ShowWindowMethod();

                var contextMenu = new ContextMenu();

                var showItem = new MenuItem { Header = "Show Window" };
                showItem.Click += (_, _) => ShowWindowMethod();

                var settingsItem = new MenuItem { Header = "Settings" };
                settingsItem.Click += (_, _) => RequestSettings();

                var exitItem = new MenuItem { Header = "Exit" };
                exitItem.Click += (_, _) => RequestExit();

                contextMenu.Items.Add(showItem);
                contextMenu.Items.Add(settingsItem);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(exitItem);

                _trayIcon.ContextMenu = contextMenu;
            }
            catch (Exception)
            {
                // Tray setup is optional; app can continue without tray icon.
            }
        }

        private void SetupSystemMenu()
        {
            // Passing false returns the window's own modifiable copy of the system menu;
            // OnWindowMessage matches the id 0x1000 given to the appended Quit item.
            var sysMenu = GetSystemMenu(_windowHandle, false);
            AppendMenu(sysMenu, MF_SEPARATOR, 0, null);
            AppendMenu(sysMenu, MF_ENABLED | MF_STRING, 0x1000, "Quit");
        }

        private static void SetupJumpList()
        {
            var jumpList = new JumpList();
            // The task starts the running executable again with the --quit argument.
            var quitTask = new JumpTask
            {
                Title = "Quit",
                Description = "Quit HiFi Control",
                Arguments = "--quit",
                ApplicationPath = Environment.ProcessPath!
            };

            jumpList.JumpItems.Add(quitTask);
            JumpList.SetJumpList(Application.Current, jumpList);
        }

        private void StartQuitSignalListener()
        {
            // A named event can be signalled by another process; auto-reset means each signal
            // releases a single wait.
            _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "ValsaNia_QuitEvent");
            _quitListenerCts = new CancellationTokenSource();
            var token = _quitListenerCts.Token;

            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (_quitEvent.WaitOne(500)) // Check every 500ms for cancellation
                    {
                        // The wait runs on a pool thread, so RequestExit is marshalled onto the
                        // window's dispatcher thread; with no stored window the signal is consumed
                        // and the loop still ends.
                        _mainWindow?.Dispatcher.Invoke(() => RequestExit());
                        break;
                    }
                }
            }, token);
        }

        private void SetupWindowMessageHandler()
        {
            // Detaching and disposing any earlier handler keeps a repeated call from delivering
            // each message twice.
            if (_messageHandler != null)
            {
                _messageHandler.WindowMessage -= OnWindowMessage;
                _messageHandler.Dispose();
            }

            _messageHandler = new WindowMessageHandler(_windowHandle);
            _messageHandler.WindowMessage += OnWindowMessage;
        }

        private void OnWindowMessage(object? sender, WindowMessageEventArgs e)
        {
            // Handle WM_SYSCOMMAND messages
            if (e.MessageId == WM_SYSCOMMAND)
            {
                // WM_SYSCOMMAND uses the low four bits of wParam internally, so they are masked
                // off before comparing command ids.
                var command = (int)(e.WParam & 0xFFF0);

                switch (command)
                {
                    case 0x1000:
                        e.Handled = true;
                        RequestExit();
                        return;
                    case SC_MINIMIZE:
                        // The comparison is case-sensitive, so any stored value other than exactly
                        // "False", "false" included, hides the window; only then is the message
                        // marked handled.
                        if (_userSettings.GetValue(InternalUserSettingKeys.MinimizeToTray) != "False")
                        {
                            e.Handled = true;
                            HideWindow();
                        }
                        return;
                }
            }

            // Handle WM_CLOSE unless an exit is already in progress
            if (e.MessageId == WM_CLOSE)
            {
                // Before an exit starts, a close is intercepted and routed through RequestExit;
                // once IsClosing is set, later WM_CLOSE messages pass through so the window can
                // close.
                if (!IsClosing)
                {
                    e.Handled = true;
                    RequestExit();
                }
            }
        }

        public void ShowWindowMethod()
        {
            // SW_RESTORE brings a minimized window back to normal size, then SW_SHOW makes one
            // hidden by HideWindow visible again.
            ShowWindow(_windowHandle, SW_RESTORE);
            ShowWindow(_windowHandle, SW_SHOW);
            _mainWindow?.Activate();

            // Notify that window should be shown
            ShowWindowRequested?.Invoke(this, EventArgs.Empty);
        }

        public void HideWindow()
        {
            ShowWindow(_windowHandle, SW_HIDE);
        }

        private void RequestSettings()
        {
            _commandService.ExecuteCommand("D3AD3CBE-2C9F-41BB-9458-45DCC0697210", CommandInvocationSource.Application);
        }

        public void RequestExit()
        {
            // The tray, the system menu, the quit signal and WM_CLOSE all end up here; the flag
            // makes the exit command run once.
            if (IsClosing) return;

            IsClosing = true;

            _commandService.ExecuteCommand("C4BB52B3-4DAE-4347-B661-EBC05A4214B4", CommandInvocationSource.Application);
        }

        public Task HandleNotification(VolumeChangedNotification notification)
        {
            // Null when tray setup failed or after Dispose, and notifications are then ignored.
            if (_trayIcon == null)
                return Task.CompletedTask;

            // Each branch assigns only when the current image differs, so repeated notifications
            // with the same mute state leave the icon alone.
            if (notification.IsMuted && _trayIcon.IconSource != _mutedIcon)
            {
                _trayIcon.IconSource = _mutedIcon;
            }

            if (!notification.IsMuted && _trayIcon.IconSource != _defaultIcon)
            {
                _trayIcon.IconSource = _defaultIcon;
            }

            return Task.CompletedTask;
        }
    }
}
