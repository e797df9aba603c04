/*
 * Drives a settings card that walks a user through connecting a Spotify account. It holds the
 * Client ID the user types, derives button visibility and enabled states from that text and from
 * the Spotify service's status, and sets a status title, message and error flag after each action.
 * ConnectAsync either restores a saved session or starts a browser sign-in, maps the outcome to a
 * status and, on success, selects Spotify as the music player and shows a short-lived
 * confirmation. Activate and Deactivate bracket the card's visible life: they subscribe to and
 * unsubscribe from authentication events, and most telemetry checks the active flag they set.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Presentation;
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;

/// <summary>
/// A titled group of setup steps; Description defaults to empty. RecordSetupStepViewed treats the
/// last step of the last section as the highest valid step number, so sections must be listed in
/// ascending step order.
/// </summary>
internal sealed record SpotifySetupSection(string Title, IReadOnlyList<SpotifySetupStep> Steps)
{
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// One numbered setup step; the optional flags tell the view which extra controls (return address,
/// Client ID input, connect buttons) to show beside it.
/// </summary>
internal sealed record SpotifySetupStep(int Number, string Title, string? Description = null, string? LinkText = null, string? LinkUrl = null, bool ShowsRedirectAddress = false)
{
    /// <summary>
    /// A description of only whitespace counts as none.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// The link is shown based only on LinkUrl; LinkText is not checked.
    /// </summary>
    public bool HasLink => LinkUrl is not null;

    public bool ShowsClientIdInput { get; init; }

    public bool ShowsConnectActions { get; init; }
}

internal class SpotifySettingsCardViewModel : BaseViewModel, INotificationListner<SpotifyErrorOccured>
{
    private readonly ISpotifyService _spotifyService;
    private readonly IControlledAudioComponentSelectionService _componentSelectionService;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IUsageTelemetry _usageTelemetry;
    private readonly IMainWindowStub _mainWindow;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Step numbers viewed during the current activation; the set drops repeats, and its maximum is
    /// reported when the card is left.
    /// </summary>
    private readonly HashSet<int> _viewedSetupSteps = [];
    /// <summary>
    /// Owns the timer for the current success banner; a new source replaces it each time, and
    /// identity checks against it stop an older timer from hiding a newer banner.
    /// </summary>
    private CancellationTokenSource? _successMessageCancellation;
    private bool _isConnectionSuccessVisible;
    private string _clientId = string.Empty;
    /// <summary>
    /// One-shot flags so the entered and valid telemetry events fire once per activation; Activate
    /// and Disconnect reset them.
    /// </summary>
    private bool _clientIdEntryRecorded;
    private bool _validClientIdRecorded;
    /// <summary>
    /// Captured in Activate so authentication events raised on other threads can be posted back to
    /// it.
    /// </summary>
    private SynchronizationContext? _uiContext;
    /// <summary>
    /// Set only while ConnectAsync runs; CancelLogin reads it to stop a pending sign-in.
    /// </summary>
    private CancellationTokenSource? _loginCancellation;
    private bool _active;
    private bool _isBusy;
    private bool _isWaitingForBrowser;
    private bool _hasError;
    private string _statusTitle = "Set up Spotify";
    private string _statusMessage = "Follow the steps below to connect your Spotify account.";

    public string ClientId
    {
        get => _clientId;
        set
        {
            // SetField returns false when the value is unchanged, so setting the same text again
            // does nothing.
            if (!SetField(ref _clientId, value))
            {
                return;
            }

            // Telemetry is only recorded while the card is active.
            if (_active && ClientId.Length > 0 && !_clientIdEntryRecorded)
            {
                _clientIdEntryRecorded = true;
                TrackSetup("client-id-entered", "step-14");
            }

            if (_active && HasValidClientId && !_validClientIdRecorded)
            {
                _validClientIdRecorded = true;
                TrackSetup("client-id-valid", "step-14");
            }

            NotifyConnectionProperties();

            // While busy or connected the status belongs to the connect flow, so typing does not
            // overwrite it.
            if (!IsBusy && !IsConnected)
            {
                SetStatus(
                    HasValidClientId ? "Ready to connect" : "Set up Spotify",
                    HasValidClientId
                        ? "Your Client ID is ready. Follow the connection steps below."
                        : "Follow the steps below to connect your Spotify account.");
            }
        }
    }

    /// <summary>
    /// Validation runs on the trimmed text, so a pasted ID with trailing spaces still counts as
    /// valid; ConnectAsync passes the trimmed value too.
    /// </summary>
    public bool HasValidClientId =>
        SpotifyService.IsValidClientId(ClientId.Trim());

    /// <summary>
    /// The hint appears only when something has been typed and it is invalid; an empty box shows no
    /// hint.
    /// </summary>
    public bool ShowClientIdHint => ClientId.Length > 0 && !HasValidClientId;

    public bool IsConnected => _spotifyService.IsAuthenticated;

    public bool CanEditClientId => !IsBusy && !IsConnected;

    public bool CanConnect => !IsBusy && !IsConnected && HasValidClientId;

    public bool CanDisconnect => !IsBusy && ShowDisconnect;

    public bool ShowConnect => !IsConnected;

    /// <summary>
    /// Disconnect stays visible while the service is NotConnected even without authentication, so a
    /// saved sign-in that failed to restore can still be cleared.
    /// </summary>
    public bool ShowDisconnect => IsConnected || _spotifyService.Status == SpotifyServiceStatus.NotConnected;

    /// <summary>
    /// Uses the same test ConnectAsync uses to pick a restore over a browser sign-in. Example:
    /// stored ID "abc", typed " abc ", status NotConnected: the trimmed text equals the stored ID,
    /// so the button reads "Retry connection".
    /// </summary>
    public string ConnectButtonText =>
        _spotifyService.Status == SpotifyServiceStatus.NotConnected && ClientId.Trim() == _spotifyService.ClientId
            ? "Retry connection"
            : "Connect to Spotify";

    public string RedirectUri => SpotifyService.RedirectUri.AbsoluteUri;

    public IReadOnlyList<SpotifySetupSection> SetupSections => SpotifySetupInstructions.Sections;

    public bool IsConnectionSuccessVisible
    {
        get => _isConnectionSuccessVisible;
        private set => SetField(ref _isConnectionSuccessVisible, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        // The Can and Show properties depend on IsBusy, so they are re-raised only on a real
        // change.
        private set
        {
            if (!SetField(ref _isBusy, value))
            {
                return;
            }

            NotifyConnectionProperties();
        }
    }

    public bool IsWaitingForBrowser
    {
        get => _isWaitingForBrowser;
        private set => SetField(ref _isWaitingForBrowser, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetField(ref _statusTitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public SpotifySettingsCardViewModel(
        INotificationService notificationService,
        ISpotifyService spotifyService,
        IControlledAudioComponentSelectionService componentSelectionService,
        IExternalUrlService externalUrlService,
        IUsageTelemetry usageTelemetry,
        IMainWindowStub mainWindow,
        TimeProvider timeProvider)
    {
        _spotifyService = spotifyService;
        _componentSelectionService = componentSelectionService;
        _externalUrlService = externalUrlService;
        _usageTelemetry = usageTelemetry;
        _mainWindow = mainWindow;
        // A null provider falls back to the system clock; it drives the success banner delays.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Registers this card for SpotifyErrorOccured notifications, which HandleNotification
        // receives.
        notificationService.RegisterListener(this, distpatchOnMainThread: true);
    }

    public void Activate()
    {
        // Repeated calls do not subscribe or record "opened" twice, but RefreshStatus still runs
        // on every call.
        if (!_active)
        {
            _active = true;
            _uiContext = SynchronizationContext.Current;
            _spotifyService.AuthenticationChanged += OnAuthenticationChanged;
            _viewedSetupSteps.Clear();
            _clientIdEntryRecorded = false;
            _validClientIdRecorded = false;
            // Reports "already-connected" when authenticated, "client-id-ready" when either the
            // stored or the typed ID is valid, otherwise "new-setup".
            TrackSetup(
                "opened",
                result: IsConnected
                    ? "already-connected"
                    : SpotifyService.IsValidClientId(_spotifyService.ClientId) || HasValidClientId
                        ? "client-id-ready"
                        : "new-setup"
            );
        }

        RefreshStatus();
    }

    public void Deactivate()
    {
        if (_active)
        {
            // Reports the highest step number viewed, not the last one, plus the outcome; busy at
            // this point means sign-in is still pending.
            TrackSetup(
                "left",
                _viewedSetupSteps.Count == 0
                    ? "no-steps-viewed"
                    : StepDetail(_viewedSetupSteps.Max()),
                result: IsConnected ? "connected" : IsBusy ? "sign-in-pending" : "not-connected"
            );
        }

        // Cleanup runs even when not active; removing a handler that was never added has no
        // effect. CancelLogin records no "cancel-clicked" here because the active flag is already
        // false.
        _active = false;
        _spotifyService.AuthenticationChanged -= OnAuthenticationChanged;
        CancelLogin();
        HideConnectionSuccess();
    }

    public void RefreshStatus()
    {
        // Fills an empty box from the stored ID through the field, skipping the setter's telemetry
        // and status logic while still raising the ClientId change.
        if (ClientId.Length == 0 && _spotifyService.ClientId.Length > 0)
        {
            SetField(ref _clientId, _spotifyService.ClientId, nameof(ClientId));
        }

        NotifyConnectionProperties();

        // While connecting, ConnectAsync owns the status text.
        if (IsBusy)
        {
            return;
        }

        if (IsConnected)
        {
            SetStatus("Connected to Spotify", "Spotify is ready to use in the Music Player card.");
            return;
        }

        // A stored, matching, valid ID with a NotConnected service means a saved session failed to
        // restore, shown as an error.
        if (_spotifyService.Status == SpotifyServiceStatus.NotConnected &&
            HasValidClientId &&
            ClientId.Trim() == _spotifyService.ClientId)
        {
            SetStatus(
                "Couldn't reconnect to Spotify",
                "Your saved sign-in has been kept. Check your internet connection, then choose Retry connection.",
                true);
            return;
        }

        SetStatus(
            HasValidClientId ? "Ready to connect" : "Set up Spotify",
            HasValidClientId
                ? "Your Client ID is ready. Follow the connection steps below."
                : "Follow the steps below to connect your Spotify account.");
    }

    public async Task ConnectAsync()
    {
        if (!CanConnect)
        {
            return;
        }

        // Held in a local so the outer finally disposes exactly the source this call created.
        var cancellation = new CancellationTokenSource();
        try
        {
            _loginCancellation = cancellation;
            IsBusy = true;
            // Retrying means the service is NotConnected and the trimmed ID matches the stored
            // one; only then is a saved session restored instead of opening the browser.
            var retrySavedSession = _spotifyService.Status == SpotifyServiceStatus.NotConnected &&
                ClientId.Trim() == _spotifyService.ClientId;
            TrackSetup(retrySavedSession ? "retry-clicked" : "connect-clicked", "step-15");
            var connectionSucceeded = false;
            var connectionResultRecorded = false;
            SetStatus(
                retrySavedSession ? "Reconnecting to Spotify" : "Waiting for Spotify",
                retrySavedSession
                    ? "Checking your saved sign-in..."
                    : "Finish signing in and approve access in your browser. You can cancel and try again at any time.");

            try
            {
                SpotifyLoginResult result;
                if (retrySavedSession)
                {
                    result = await _spotifyService.TryRestoreSessionAsync() ? SpotifyLoginResult.Connected : SpotifyLoginResult.Failed;
                }
                else
                {
                    // Only the browser path waits on the user, so only it sets this flag.
                    IsWaitingForBrowser = true;
                    result = await _spotifyService.StartLoginAsync(ClientId.Trim(), cancellation.Token);
                }

                // A cancel that arrives after the service returned normally still counts as
                // Cancelled, whatever the service reported.
                if (cancellation.IsCancellationRequested)
                {
                    result = SpotifyLoginResult.Cancelled;
                }

                // A Connected result is downgraded to Failed unless the service confirms
                // authentication.
                if (result == SpotifyLoginResult.Connected && !_spotifyService.IsAuthenticated)
                {
                    result = SpotifyLoginResult.Failed;
                }

                TrackConnectionResult(result, retrySavedSession);
                // Marks the result as recorded so the catch blocks do not record a second one.
                connectionResultRecorded = true;

                if (result == SpotifyLoginResult.Connected && _spotifyService.IsAuthenticated)
                {
                    // Set before selecting the player, so if SelectAsync throws, the catch records
                    // a player-selection failure rather than a connection failure.
                    connectionSucceeded = true;
                    _mainWindow.Show();
                    ShowConnectionSuccess();

                    await _componentSelectionService.SelectAsync(AudioComponentType.MusicPlayer, "ValsaNia.SpotifyPlugin.Features.Spotify");
                    SetStatus(
                        "Connected to Spotify",
                        "Spotify is now selected as your Music Player. Return to the main screen to start using it.");
                    return;
                }

                // Failed and any other value fall to the default branch, whose message depends on
                // which path was tried.
                switch (result)
                {
                    case SpotifyLoginResult.Cancelled:
                        SetStatus("Connection cancelled", "Choose Connect to Spotify when you're ready to try again.");
                        break;

                    case SpotifyLoginResult.Denied:
                        SetStatus(
                            "Access wasn't approved",
                            "Choose Connect to Spotify and approve access on Spotify's website.",
                            true);
                        break;

                    case SpotifyLoginResult.TimedOut:
                        SetStatus(
                            "Sign-in timed out",
                            "Spotify didn't finish signing in. Choose Connect to Spotify to open a new sign-in page.",
                            true);
                        break;

                    default:
                        SetStatus(
                            "Couldn't connect to Spotify",
                            retrySavedSession
                                ? "Your saved sign-in has been kept. Check your internet connection and try again. You can also disconnect and sign in again."
                                : "Check your Client ID and the return address in the setup steps. Use the Premium account that owns your Spotify app, then try again.",
                            true);
                        break;
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation may surface as an exception rather than a result; it is recorded
                // here unless a result was already recorded.
                if (!connectionResultRecorded)
                {
                    TrackConnectionResult(SpotifyLoginResult.Cancelled, retrySavedSession);
                }

                SetStatus("Connection cancelled", "Choose Connect to Spotify when you're ready to try again.");
            }
            catch (Exception)
            {
                // An exception after success means player selection failed; the status then
                // reflects IsConnected, so a saved connection is still reported as connected.
                if (connectionSucceeded)
                {
                    TrackSetup("player-selection", result: "failed");
                }
                else if (!connectionResultRecorded)
                {
                    TrackConnectionResult(SpotifyLoginResult.Failed, retrySavedSession);
                }

                SetStatus(
                    IsConnected ? "Connected to Spotify" : "Couldn't connect to Spotify",
                    IsConnected
                        ? "Your connection was saved. Select Spotify from the Music Player card on the main screen."
                        : "Check your internet connection and the setup steps, then try again.",
                    true);
            }
            finally
            {
                // Clearing these in finally re-enables the card on every exit; IsBusy goes last so
                // its change notifications see the other values already reset.
                _loginCancellation = null;
                IsWaitingForBrowser = false;
                IsBusy = false;
            }
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    public void CancelLogin()
    {
        // Nothing happens with no login pending or one already cancelled, so repeated clicks
        // record "cancel-clicked" once.
        var cancellation = _loginCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        if (_active)
        {
            TrackSetup("cancel-clicked", "step-15");
        }

        _loginCancellation.Cancel();
    }

    public void OpenWebsite(string url, int? stepNumber)
    {
        // Maps the opened address to a telemetry label; the developer dashboard address is
        // labelled "my-apps" only when opened from step 11.
        var destination = url switch
        {
            "https://www.spotify.com/premium/" => "premium-plans",
            "https://developer.spotify.com/dashboard/create" => "create-app",
            "https://developer.spotify.com/dashboard" when stepNumber == 11 => "my-apps",
            "https://developer.spotify.com/dashboard" => "developer-dashboard",
            _ => "other"
        };

        // The outcome is recorded either way; a failure to open is recorded and then rethrown to
        // the caller.
        try
        {
            _externalUrlService.OpenUrl(url);
            TrackSetup("link-clicked", destination, "opened");
        }
        catch
        {
            TrackSetup("link-clicked", destination, "failed");
            throw;
        }
    }

    public void RecordRedirectAddressCopied() => TrackSetup("return-address-copied", "step-06");

    public void RecordSetupStepViewed(int stepNumber)
    {
        // Ignores calls while inactive or connected, numbers below 1 or above the last step's
        // number, and steps already viewed, since Add returns false for a repeat.
        if (!_active || IsConnected || stepNumber < 1 || stepNumber > SetupSections[^1].Steps[^1].Number || !_viewedSetupSteps.Add(stepNumber))
        {
            return;
        }

        TrackSetup("step-viewed", StepDetail(stepNumber));
    }

    public void ShowWebsiteAddressCopied()
    {
        SetStatus(
            "Open Spotify in your browser",
            "The Spotify website address has been copied. Paste it into your browser to continue the setup steps.");
    }

    /// <summary>
    /// Ignored while a sign-in is running. Clearing ClientId goes through its setter, then the
    /// flags and viewed steps reset so typing a new ID is tracked again, and the final status
    /// replaces whatever the setter set.
    /// </summary>
    public void Disconnect()
    {
        if (IsBusy)
        {
            return;
        }

        _spotifyService.ClearTokens();
        TrackSetup("disconnected", result: "cleared");
        HideConnectionSuccess();
        ClientId = string.Empty;
        _clientIdEntryRecorded = false;
        _validClientIdRecorded = false;
        _viewedSetupSteps.Clear();
        NotifyConnectionProperties();
        SetStatus("Disconnected from Spotify", "Follow the steps below to set up a new Spotify connection.");
    }

    /// <summary>
    /// Skipped while busy so ConnectAsync's own status is not overwritten, and while inactive.
    /// </summary>
    public Task HandleNotification(SpotifyErrorOccured notification)
    {
        if (_active && !IsBusy)
        {
            SetStatus(
                "Spotify couldn't complete the request",
                "Check your internet connection and try again. If this keeps happening, disconnect and sign in again.",
                hasError: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Posts RefreshStatus to the captured context and rechecks the active flag inside, because the
    /// card may be deactivated before the posted callback runs; without a context it refreshes
    /// inline.
    /// </summary>
    private void OnAuthenticationChanged(object? sender, bool authenticated)
    {
        if (_uiContext is not null)
        {
            _uiContext.Post(_ =>
            {
                if (_active)
                {
                    RefreshStatus();
                }
            }, null);
            return;
        }

        if (_active)
        {
            RefreshStatus();
        }
    }

    /// <summary>
    /// Every status update sets all three values; hasError defaults to false, so a non-error status
    /// clears a previous error.
    /// </summary>
    private void SetStatus(string title, string message, bool hasError = false)
    {
        StatusTitle = title;
        StatusMessage = message;
        HasError = hasError;
    }

    /// <summary>
    /// Any result not listed, including Failed, is recorded as "failed".
    /// </summary>
    private void TrackConnectionResult(SpotifyLoginResult result, bool retrySavedSession)
    {
        var resultText = result switch
        {
            SpotifyLoginResult.Connected => "connected",
            SpotifyLoginResult.Cancelled => "cancelled",
            SpotifyLoginResult.Denied => "denied",
            SpotifyLoginResult.TimedOut => "timed-out",
            _ => "failed"
        };

        TrackSetup("connection-result", retrySavedSession ? "saved-sign-in" : "browser-sign-in", resultText);
    }

    /// <summary>
    /// Telemetry failures are swallowed so they cannot interrupt the setup flow.
    /// </summary>
    private void TrackSetup(string action, string? detail = null, string? result = null)
    {
        try
        {
            _usageTelemetry.Track(
                "spotify-setup",
                action,
                detail,
                "SpotifySettings",
                result);
        }
        catch
        {
            // UI behavior is more important than analytics reliability.
        }
    }

    /// <summary>
    /// Pads to two digits: 6 becomes "step-06" and 12 stays "step-12".
    /// </summary>
    private static string StepDetail(int stepNumber) => $"step-{stepNumber:00}";

    /// <summary>
    /// Cancels any earlier banner timer before starting a new one; the task is not awaited.
    /// </summary>
    private void ShowConnectionSuccess()
    {
        HideConnectionSuccess();
        var cancellation = new CancellationTokenSource();
        _successMessageCancellation = cancellation;
        _ = DisplayConnectionSuccessAsync(cancellation);
    }

    private async Task DisplayConnectionSuccessAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // Waits 500 ms, then shows the banner only if this timer is still current, not
            // cancelled and the service is still connected; after 5 more seconds it hides the
            // banner under the same checks.
            await Task.Delay(TimeSpan.FromMilliseconds(500), _timeProvider, cancellation.Token);
            if (!ReferenceEquals(_successMessageCancellation, cancellation) ||
                cancellation.IsCancellationRequested ||
                !IsConnected)
            {
                return;
            }

            IsConnectionSuccessVisible = true;
            await Task.Delay(TimeSpan.FromSeconds(5), _timeProvider, cancellation.Token);
            if (ReferenceEquals(_successMessageCancellation, cancellation) && !cancellation.IsCancellationRequested)
            {
                IsConnectionSuccessVisible = false;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer action cancelled this transient confirmation.
        }
        finally
        {
            // Clears the field only if it still holds this source, leaving a newer one in place,
            // then disposes this source.
            if (ReferenceEquals(_successMessageCancellation, cancellation))
            {
                _successMessageCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    private void HideConnectionSuccess()
    {
        // The field is cleared before cancelling, so the running banner task's identity checks
        // fail and it leaves the flag alone.
        var cancellation = _successMessageCancellation;
        _successMessageCancellation = null;
        cancellation?.Cancel();
        IsConnectionSuccessVisible = false;
    }

    /// <summary>
    /// These computed properties have no backing fields, so their change events are raised here
    /// whenever the Client ID, busy state or connection changes.
    /// </summary>
    private void NotifyConnectionProperties()
    {
        OnPropertyChanged(nameof(HasValidClientId));
        OnPropertyChanged(nameof(ShowClientIdHint));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanEditClientId));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(ShowConnect));
        OnPropertyChanged(nameof(ShowDisconnect));
        OnPropertyChanged(nameof(ConnectButtonText));
    }
}
