/*
 * Backs the Surface Dial settings card. It lists every bindable command plus a "Do Nothing" entry
 * as click actions, reads the enabled flag from user settings and the dial service's detection and
 * registration state, and exposes them for binding. Choosing an action stores it as the special
 * input binding for a fixed key. A hotkey configuration notification re-reads that binding and
 * updates the selection without writing it back. Service status changes and toggling the enabled
 * flag raise change events for the three derived status properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MicrosoftSurfaceDialPlugin.Services;
using ValsaNia.Contracts.Features.Hotkeys;

namespace ValsaNia.MicrosoftSurfaceDialPlugin.Controls;

/// <summary>
/// ViewModel for the Microsoft Surface Dial settings card
/// </summary>
internal class MicrosoftSurfaceDialSettingsCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// User settings key whose stored value is "True" or "False"; the constructor reads it and
    /// IsEnabled writes it.
    /// </summary>
    internal const string EnableSurfaceDialSettingKey = "EnableSurfaceDial";

    public DialClickActionOption[] DialClickActionOptions { get; }
    private readonly IUserSettings _userSettings;
    private readonly IMicrosoftSurfaceDialService _dialService;
    private readonly IBindableCommandService _bindableCommandService;
    private bool _isEnabled;
    private bool _isDialDetected;
    private bool _isRegistered;
    private DialClickActionOption _selectedDialClickAction;
    /// <summary>
    /// Set only while OnHotkeyConfigurationChanged assigns the selection, so the setter does not
    /// write the just-loaded binding back to the service.
    /// </summary>
    private bool _isUpdatingFromNotification;
    private const uint SurfaceDialClickVirtualKey = 0x100;
    public MicrosoftSurfaceDialSettingsCardViewModel(
        IUserSettings userSettings,
        IMicrosoftSurfaceDialService dialService,
        IBindableCommandService bindableCommandService,
        INotificationService notificationService)
    {
        _userSettings = userSettings;
        _dialService = dialService;
        _bindableCommandService = bindableCommandService;
        
        var commandOptions = bindableCommandService.GetBindableCommands()
            .Select(c => new DialClickActionOption { CommandId = c.Id, DisplayName = c.DisplayName! })
            .ToList();
        // Appended after the commands, so the array always has at least one entry and the [0]
        // fallback in LoadCurrentDialClickAction has something to return. Choosing it stores an
        // empty command id as the binding.
        commandOptions.Add(new DialClickActionOption { CommandId = string.Empty, DisplayName = "Do Nothing" });
        DialClickActionOptions = commandOptions.ToArray();
        
        // Load current settings
        var enabledValue = _userSettings.GetValue(EnableSurfaceDialSettingKey);        
        // Anything other than the exact string "False" counts as enabled, so a missing or empty
        // value gives true.
        _isEnabled = enabledValue != "False";
        
        _isDialDetected = _dialService.IsDialDetected;
        _isRegistered = _dialService.IsRegistered;
        
        _selectedDialClickAction = LoadCurrentDialClickAction();
        
        // Subscribe to service status changes
        _dialService.StatusChanged += OnDialServiceStatusChanged;
        
        // The listener keeps a reference to this view model and forwards each hotkey configuration
        // change to OnHotkeyConfigurationChanged.
        notificationService.RegisterListener(new HotkeyConfigurationChangedListener(this), false);
    }
    
    private DialClickActionOption LoadCurrentDialClickAction()
    {
        var currentBinding = _bindableCommandService.GetSpecialInputBinding(SurfaceDialClickVirtualKey);
        // Matches the stored binding against the option ids; if no option has that id, the
        // fallback below is used.
        var option = DialClickActionOptions.FirstOrDefault(o => o.CommandId == currentBinding);
        
        if (option == null)
        {
            // The fallback prefers the option carrying this fixed command id. If none has it, the
            // first entry is used: the first bindable command, or "Do Nothing" when there are no
            // commands.
            option = DialClickActionOptions.FirstOrDefault(o => o.CommandId == "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6")
                     ?? DialClickActionOptions[0];
        }
        
        return option;
    }
    
    internal void OnHotkeyConfigurationChanged()
    {
        var loadedOption = LoadCurrentDialClickAction();
        // Skips the update when the reloaded id equals the current one, so an unrelated hotkey
        // change leaves the selection alone.
        if (loadedOption.CommandId != _selectedDialClickAction.CommandId)
        {
            // The finally block clears the guard even if a PropertyChanged handler throws, so
            // later user selections are still saved.
            _isUpdatingFromNotification = true;
            try
            {
                SelectedDialClickAction = loadedOption;
            }
            finally
            {
                _isUpdatingFromNotification = false;
            }
        }
    }
    
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Saving and the status refresh run only on a real change; setting the same value does
            // nothing.
            if (SetField(ref _isEnabled, value))
            {
                _userSettings.SetValue(EnableSurfaceDialSettingKey, value ? "True" : "False");
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(StatusIconColor));
            }
        }
    }
    
    public DialClickActionOption SelectedDialClickAction
    {
        get => _selectedDialClickAction;
        set
        {
            // SetField has already raised PropertyChanged for the new value; only the write to the
            // binding service is skipped during a notification update.
            if (SetField(ref _selectedDialClickAction, value) && !_isUpdatingFromNotification)
            {
                _bindableCommandService.SetSpecialInputBinding(SurfaceDialClickVirtualKey, value.CommandId);
            }
        }
    }
    
    public bool IsDialDetected
    {
        get => _isDialDetected;
        private set => SetField(ref _isDialDetected, value);
    }
    
    public bool IsRegistered
    {
        get => _isRegistered;
        private set => SetField(ref _isRegistered, value);
    }
    
    public string StatusText
    {
        get
        {
            // The checks run in priority order: disabled, then registration failure, then
            // detection. A disabled card reports disabled even if the dial is detected.
            if (!IsEnabled)
                return "Surface Dial integration is disabled.";
            
            if (!IsRegistered)
                return "Failed to register for input events.";
            
            if (IsDialDetected)
                return "Surface Dial detected and ready.";
            
            return "Listening for Surface Dial input. Rotate the dial to confirm connection.";
        }
    }
    
    public string StatusIcon
    {
        get
        {
            if (!IsEnabled)
                return "⏸";
            
            if (!IsRegistered)
                return "⚠";
            
            return IsDialDetected ? "●" : "●";
        }
    }
    
    public System.Windows.Media.Brush StatusIconColor
    {
        get
        {
            if (!IsEnabled)
                return System.Windows.Media.Brushes.Gray;
            
            if (!IsRegistered)
                return System.Windows.Media.Brushes.Orange;
            
            // Each read creates a new brush, while the disabled and unregistered cases return
            // shared stock brushes.
            return IsDialDetected 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 204, 113)) // Green
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 156, 18)); // Yellow
        }
    }
    
    private void OnDialServiceStatusChanged(object? sender, EventArgs e)
    {
        // These setters raise their own change events only when a value differs; the three status
        // properties below are raised every time.
        IsDialDetected = _dialService.IsDialDetected;
        IsRegistered = _dialService.IsRegistered;
        
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusIconColor));
    }
    
    #region INotifyPropertyChanged Implementation
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default equality comparer; when values are equal, the field is left unchanged,
        // no event is raised, and false is returned.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion

    /// <summary>
    /// Adapts the hotkey notification to the view model and finishes synchronously with a completed
    /// task.
    /// </summary>
    private class HotkeyConfigurationChangedListener(MicrosoftSurfaceDialSettingsCardViewModel viewModel)
        : INotificationListner<HotkeyConfigurationChanged>
    {
        public Task HandleNotification(HotkeyConfigurationChanged notification)
        {
            viewModel.OnHotkeyConfigurationChanged();
            return Task.CompletedTask;
        }
    }
}
