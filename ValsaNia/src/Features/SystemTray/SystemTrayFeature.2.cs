/*
 * Gives the main window a tray icon and several ways to exit. Nothing is built until the main
 * window stub raises Loaded. The handler then captures the window and its native handle and sets
 * up the tray icon and menu, a Quit entry in the system menu, the jump list, a window message hook
 * and a background listener on a named event. Every exit path ends in RequestExit, which runs a
 * command through the command service and sets IsClosing. Volume notifications switch the tray
 * icon between the default and muted images.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Utilities;

namespace ValsaNia.Features.SystemTray;

internal class SystemTrayFeature : ISystemTrayFeature
    , INotificationListner<VolumeChangedNotification>
{
    private readonly ICommandService _commandService;
    private readonly IUserSettings _userSettings;
    
    private bool _isDisposed;
    private WindowMessageHandler? _messageHandler;
    private TaskbarIcon? _trayIcon;
    private Window? _mainWindow;
    /// <summary>
    /// Native handle of the main window. It is zero until MainWindowStub_Loaded runs, so the
    /// ShowWindow calls and the system menu only work once the window has loaded.
    /// </summary>
    private nint _windowHandle;
    /// <summary>
    /// Named, auto-reset event. Any process that opens the same name and signals it makes this
    /// instance call RequestExit.
    /// </summary>
    private EventWaitHandle? _quitEvent;
    private CancellationTokenSource? _quitListenerCts;

    private readonly IMainWindowStub _mainWindowStub;

    // Window
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    // System menu
    [DllImport("user32.dll")]
    private static extern nint GetSystemMenu(nint hWnd, bool bRevert);

    [DllImport("user32.dll")]
    private static extern bool AppendMenu(nint hMenu, uint uFlags, int uIDNewItem, string? lpNewItem);

    public string DisplayName => "System tray";

    /// <summary>
    /// Both images are kept as fields so HandleNotification can compare IconSource against them by
    /// reference and assign only when the muted state changes.
    /// </summary>
    private readonly BitmapImage _defaultIcon = new(new Uri("pack://application:,,,/Resources/valsania-logo.ico"));
    private readonly BitmapImage _mutedIcon = new(new Uri("pack://application:,,,/Resources/Icons/mute.ico"));
    public event EventHandler? ShowWindowRequested;

    public SystemTrayFeature(
        IMainWindowStub mainWindowStub,
        ICommandService commandService,
        INotificationService notificationService,
        IUserSettings userSettings)
    {
        _mainWindowStub = mainWindowStub;
        _commandService = commandService;
        _userSettings = userSettings;

        // Setup waits for the Loaded callback because the tray, the system menu and the message
        // hook all need the window and its handle.
        _mainWindowStub.Loaded += MainWindowStub_Loaded;
        notificationService.RegisterListener(this, true);
    }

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
            var showMenuItem = new MenuItem { Header = "Show Window" };
            showMenuItem.Click += (_, _) => ShowWindowMethod();

            var settings = new MenuItem { Header = "Settings" };
            settings.Click += (_, _) => RequestSettings();

            var exitMenuItem = new MenuItem { Header = "Exit" };
            exitMenuItem.Click += (_, _) => RequestExit();

            contextMenu.Items.Add(showMenuItem);
            contextMenu.Items.Add(settings);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(exitMenuItem);

            _trayIcon.ContextMenu = contextMenu;
        }
        catch (Exception)
        {
        }
    }

    private void SetupSystemMenu()
    {
        var hSysMenu = GetSystemMenu(_windowHandle, false);
        const uint mfSeparator = 0x0800;
        const uint mfString = 0x0000;
        // Must equal quitCommandId in OnWindowMessage. Its low four bits are zero, so the value
        // survives the 0xFFF0 mask applied there.
        const int quitCommandId = 0x1000;

        AppendMenu(hSysMenu, mfSeparator, 0, null);
        AppendMenu(hSysMenu, mfString, quitCommandId, "Quit");
    }

    private static void SetupJumpList()
    {
        var jumpList = new JumpList();
        var quitTask = new JumpTask
        {
            Title = "Quit",
            Description = "Quit HiFi Control",
            Arguments = "--quit",
            ApplicationPath = System.Environment.ProcessPath
        };

        jumpList.JumpItems.Add(quitTask);
        // The Quit task relaunches this executable with --quit and is attached to the current WPF
        // application.
        JumpList.SetJumpList(Application.Current, jumpList);
    }

    private void StartQuitSignalListener()
    {
        _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"ValsaNia_QuitEvent");
        _quitListenerCts = new CancellationTokenSource();

        var token = _quitListenerCts.Token;
        // The loop waits in 500 ms slices, so a cancel from Dispose is noticed within about half a
        // second even if the event is never signalled.
        _ = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                if (_quitEvent.WaitOne(500))
                {
                    // The wait runs on a pool thread, so RequestExit is marshalled onto the
                    // window's dispatcher. The loop ends after the first signal.
                    _mainWindow?.Dispatcher.Invoke(RequestExit);
                    break;
                }
            }
        }, token);
    }
    
    private void SetupWindowMessageHandler()
    {
        _messageHandler = new WindowMessageHandler(_windowHandle);
        _messageHandler.WindowMessage += OnWindowMessage;
    }

    private void OnWindowMessage(object? sender, WindowMessageEventArgs e)
    {
        const int quitCommandId = 0x1000;
        
        // Windows Messages
        const uint wmClose = 0x0010;
        const uint wmSysCommand = 0x0112;

        // WM_SYSCOMMAND keeps internal flags in the low four bits of wParam, so they are masked
        // off before comparing. Quit is tested first and marked handled so Windows never processes
        // the custom command.
        if (e.MessageId == wmSysCommand && ((int)e.WParam & 0xFFF0) == quitCommandId)
        {
            e.Handled = true;
            RequestExit();
            return;
        }
        
        if (e.MessageId == wmSysCommand && ((int)e.WParam & 0xFFF0) == WindowsApiConstants.SC_MINIMIZE)
        {
            // Any value other than the exact string False hides the window to the tray. With False
            // the message is left unhandled and Windows minimizes normally.
            if (_userSettings.GetValue("MinimizeToTray") != "False")
            {
                e.Handled = true;
                HideWindow();
            }
            return;
        }
        
        // Closing the window becomes a full exit request. Once IsClosing is true, WM_CLOSE is left
        // unhandled and the window closes.
        if (e.MessageId == wmClose && !IsClosing)
        {
            e.Handled = true;
            RequestExit();
        }
    }

    public void ShowWindowMethod()
    {
        // 9 restores a minimized window and 5 shows it, so both a minimized and a hidden window
        // come back before activation. ShowWindowRequested then lets subscribers react.
        ShowWindow(_windowHandle, 9);
        ShowWindow(_windowHandle, 5);
        _mainWindow?.Activate();
        ShowWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    public void HideWindow()
    {
        // 0 hides the window rather than minimizing it. The tray icon's left click or the Show
        // Window menu item brings it back.
        ShowWindow(_windowHandle, 0);
    }
    
    private void RequestSettings()
    {
        var commandId = "D3AD3CBE-2C9F-41BB-9458-45DCC0697210";
        _commandService.ExecuteCommand(commandId);
    }
    
    public void RequestExit()
    {
        var quitCommandId = "C4BB52B3-4DAE-4347-B661-EBC05A4214B4";
        _commandService.ExecuteCommand(quitCommandId);
        
        // Set after the command runs. OnWindowMessage reads it to decide whether WM_CLOSE still
        // needs intercepting.
        IsClosing = true;
    }

    public bool IsClosing { get; set; }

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
        // A second call does nothing. Cancelling before disposing the token source stops the
        // listener loop at its next check.
        if (_isDisposed) return;

        _quitListenerCts?.Cancel();
        _quitListenerCts?.Dispose();
        _quitEvent?.Dispose();
        
        _trayIcon?.Dispose();
        _trayIcon = null;
        _messageHandler?.Dispose();
        _messageHandler = null;

        _isDisposed = true;
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        // The icon exists only after the window has loaded and setup succeeded, so earlier volume
        // notifications are ignored.
        if (_trayIcon == null)
        {
            return Task.CompletedTask;
        }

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

    private void MainWindowStub_Loaded(Window window)
    {
        _mainWindow = window;
        // The handle is read before any setup step because every step after it uses _windowHandle
        // or _mainWindow.
        _windowHandle = new WindowInteropHelper(window).Handle;
        
        SetupTrayIcon();
        SetupSystemMenu();
        SetupJumpList();
        SetupWindowMessageHandler();
        StartQuitSignalListener();
    }
}
