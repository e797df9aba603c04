/*
 * Opens one queue-management window at a time and remembers its screen position and size between
 * openings. OpenOrFocusWindow and CloseWindow do their work through the dispatcher service. The
 * single _window field is the shared state: it is set when a window is created and cleared by
 * OnWindowClosed. Bounds are read from user settings under the "QueueWindow" path before the
 * window is shown, and written back when it closes.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.QueueManagement.Controls;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace ValsaNia.Features.QueueManagement.Services;

internal class QueueManagementService
{
    #region Dependencies

    private readonly IServiceProvider _serviceProvider;
    private readonly IUserSettings _userSettings;
    private readonly IDispatcherService _dispatcherService;

    #endregion

    #region Fields

    /// <summary>
    /// Null whenever no window is open; a non-null, loaded window means the next open request only
    /// brings it forward.
    /// </summary>
    private QueueManagementWindow? _window;

    #endregion

    #region Constructor

    public QueueManagementService(
        IServiceProvider serviceProvider,
        IUserSettings userSettings,
        IDispatcherService dispatcherService)
    {
        _serviceProvider = serviceProvider;
        _userSettings = userSettings;
        _dispatcherService = dispatcherService;
    }

    #endregion

    #region Public Methods

    public void OpenOrFocusWindow()
    {
        _dispatcherService.Invoke(() =>
        {
            // An existing, loaded window is reused rather than replaced: it is activated, focused
            // and restored if minimized.
            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                _window.Focus();

                if (_window.WindowState == WindowState.Minimized)
                    _window.WindowState = WindowState.Normal;

                return;
            }

            _window = new QueueManagementWindow(_serviceProvider);

            // The first MainWindow found becomes the owner, so the queue window stays above it and
            // minimizes with it; if none is found the window is shown without an owner.
            var parentWindow = Application.Current.Windows
                .OfType<MainWindow>()
                .FirstOrDefault();
            if (parentWindow != null)
                _window.Owner = parentWindow;

            // Runs before Show so the saved bounds apply from the first frame.
            RestoreWindowPosition(_window);
            _window.Closed += OnWindowClosed;
            _window.Show();
        });
    }

    /// <summary>
    /// Closing raises Closed, whose handler saves the bounds and clears _window; when no window is
    /// open this does nothing.
    /// </summary>
    public void CloseWindow()
    {
        _dispatcherService.Invoke(() =>
        {
            _window?.Close();
        });
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Unsubscribing and clearing the field make the next OpenOrFocusWindow build a fresh window
    /// instead of touching a closed one.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (_window != null)
        {
            SaveWindowPosition(_window);
            _window.Closed -= OnWindowClosed;
            _window = null;
        }
    }

    private void SaveWindowPosition(Window window)
    {
        try
        {
            // Invariant culture keeps a value such as 1234.5 written as "1234.5" in every locale,
            // so RestoreWindowPosition can parse it back.
            _userSettings.SetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Left, window.Left.ToString(CultureInfo.InvariantCulture));
            _userSettings.SetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Top, window.Top.ToString(CultureInfo.InvariantCulture));
            _userSettings.SetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Width, window.Width.ToString(CultureInfo.InvariantCulture));
            _userSettings.SetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Height, window.Height.ToString(CultureInfo.InvariantCulture));
        }
        catch
        {
            // Ignore errors when saving window position
        }
    }

    /// <summary>
    /// String-key constants for the QueueManagementWindow's position/size
    /// user settings.
    /// </summary>
    private static class QueueWindowSettingKeys
    {
        public const string Path = "QueueWindow";
        public const string Left = nameof(Left);
        public const string Top = nameof(Top);
        public const string Width = nameof(Width);
        public const string Height = nameof(Height);
    }

    private void RestoreWindowPosition(Window window)
    {
        try
        {
            var left = _userSettings.GetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Left);
            var top = _userSettings.GetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Top);
            var width = _userSettings.GetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Width);
            var height = _userSettings.GetValue(QueueWindowSettingKeys.Path, QueueWindowSettingKeys.Height);

            // Each pair is applied only when both values are stored; a parse failure jumps to the
            // catch, which keeps earlier assignments and skips the rest.
            if (left != null && top != null)
            {
                // Manual startup location makes Left and Top take effect instead of any startup
                // placement already set on the window.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = double.Parse(left, CultureInfo.InvariantCulture);
                window.Top = double.Parse(top, CultureInfo.InvariantCulture);
            }

            if (width != null && height != null)
            {
                window.Width = double.Parse(width, CultureInfo.InvariantCulture);
                window.Height = double.Parse(height, CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // Ignore errors when restoring window position
        }
    }

    #endregion
}
