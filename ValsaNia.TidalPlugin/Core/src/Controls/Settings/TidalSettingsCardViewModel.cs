using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Presentation;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;

/// <summary>
/// View model for the Tidal settings page. It toggles the Tidal account link, shows sign-in errors
/// and the desktop app's state, and after a login started here it selects Tidal as the music player.
/// </summary>
internal class TidalSettingsCardViewModel : BaseViewModel
{
    private readonly ITidalApiService _tidalApiService;
    private readonly IControlledAudioComponentSelectionService _componentSelectionService;
    private bool _isConnected;
    private bool _isExecuting;
    private string? _errorMessage;
    private string _desktopStatus = string.Empty;
    /// <summary>
    /// True only while a login started from this page is pending. The authentication handler
    /// reads and clears it.
    /// </summary>
    private volatile bool _selectOnAuthentication;

    public TidalSettingsCardViewModel(ITidalApiService tidalApiService, IControlledAudioComponentSelectionService componentSelectionService, ITidalDesktopApplicationService desktopApplicationService)
    {
        _tidalApiService = tidalApiService;
        _componentSelectionService = componentSelectionService;
        // A second press while a login runs does nothing.
        LoginCommand = new ActionCommand(() => _ = ExecuteLoginCommandAsync(), () => !_isExecuting);
        // Seeded from the services so the page is right before any event or status update arrives.
        _isConnected = _tidalApiService.IsAuthenticated;
        UpdateDesktopStatus(desktopApplicationService.IsTidalDesktopRunning, desktopApplicationService.IsTidalSessionAvailable);

        _tidalApiService.AuthenticationChanged += OnTidalApiAuthChanged;
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetField(ref _isConnected, value);
    }

    public string LoginButtonText => IsConnected ? "Disconnect Tidal" : "Connect to Tidal";

    public ICommand LoginCommand { get; }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public string DesktopStatus
    {
        get => _desktopStatus;
        private set => SetField(ref _desktopStatus, value);
    }

    public void ReportError(string message) => ErrorMessage = message;

    public void UpdateDesktopStatus(bool running, bool connected) =>
        DesktopStatus = !running ? "TIDAL is not running."
            : connected ? "TIDAL is running and its playback controls are available."
            : "TIDAL is running, but its playback controls are not available yet.";

    private async void OnTidalApiAuthChanged(object? sender, bool isAuthenticated)
    {
        IsConnected = isAuthenticated;
        // LoginButtonText is computed from IsConnected, so the text needs its own notification.
        OnPropertyChanged(nameof(LoginButtonText));

        // A sign-out drops any pending auto-select, so a later login not started here does not
        // select the component.
        if (!isAuthenticated)
        {
            _selectOnAuthentication = false;
            return;
        }

        ErrorMessage = null;
        if (_selectOnAuthentication)
        {
            _selectOnAuthentication = false;
            await _componentSelectionService.SelectAsync(AudioComponentType.MusicPlayer, "ValsaNia.TidalPlugin.Features.Tidal");
        }
    }

    private async Task ExecuteLoginCommandAsync()
    {
        _isExecuting = true;
        ((ActionCommand)LoginCommand).Refresh();
        try
        {
            if (_tidalApiService.IsAuthenticated)
            {
                _tidalApiService.ClearTokens();
                return;
            }

            ErrorMessage = null;
            // Set before awaiting so an authentication event raised while StartLoginAsync runs
            // still triggers the selection.
            _selectOnAuthentication = true;
            await _tidalApiService.StartLoginAsync();
        }
        catch (Exception exception)
        {
            // Cleared on failure so an unrelated later login does not select the component.
            _selectOnAuthentication = false;
            ReportError(exception.Message);
        }
        finally
        {
            _isExecuting = false;
            ((ActionCommand)LoginCommand).Refresh();
        }
    }
}
