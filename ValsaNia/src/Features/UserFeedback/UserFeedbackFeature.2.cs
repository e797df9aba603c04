using System.Threading.Tasks;
using System.Windows;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Features.UserFeedback.Controls;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.UserFeedback.Services;

namespace ValsaNia.Features.UserFeedback;

internal partial class UserFeedbackFeature : IUserFeedbackFeature,
    INotificationListner<AudioComponentControllerStateChangedNotification>
{
    public string DisplayName => "User Feedback";

    public UserFeedbackFeature(INotificationService notificationService,
        IProductInformationCatalog productInformationCatalog,
        IConnectionFeedbackReporter connectionFeedbackReporter)
    {
        _notificationService = notificationService;
        _productInformationCatalog = productInformationCatalog;
        _connectionFeedbackReporter = connectionFeedbackReporter;
    }

    /// <summary>
    /// Registers the listener without keeping it alive, so something else must hold a reference to
    /// this feature while it is active.
    /// </summary>
    public Task ActivateAsync()
    {
        // "SessionEnding" is raised in case of Windows Logoffs & Restartings; 
        //                  Application is getting closed after the event, but Windows is still waiting for the application to acknowledge/shutdown within a certain timespan.
        Application.Current.SessionEnding += OnSessionEnding;
        // handle AudioComponentControllerStateChangedNotification
        _notificationService.RegisterListener(this, keepReferenceAlive: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The flag is only ever set and never cleared, so one connection anywhere in the session
    /// suppresses the prompt.
    /// </summary>
    public Task HandleNotification(AudioComponentControllerStateChangedNotification notification)
    {
        // indicate, that the feature has been connected to a device at least once
        if (notification.NewState == AudioComponentControlState.Connected) _hasConnectedToDevice = true;
        return Task.CompletedTask;
    }

    private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        // indicate, that the application is shutting down due to a Windows shutdown
        _isWindowsShuttingDown = true;
    }

    /// <summary>
    /// Blocks with a modal dialog; it is skipped during a Windows logoff or restart, when Windows
    /// waits only a limited time for shutdown.
    /// </summary>
    public void ShowFeedbackPromptIfNeeded()
    {
        // If the application is shutting down due to a Windows shutdown or the user has already connected to a device, do not show the feedback prompt
        if (_isWindowsShuttingDown || _hasConnectedToDevice) return;

        // Show the feedback dialog
        var dialog = new UserFeedbackDialog(_productInformationCatalog, _connectionFeedbackReporter);
        dialog.ShowDialog();
    }

    public Task DeactivateAsync()
    {
        // Undoes both registrations from ActivateAsync so the feature can be activated again
        // without duplicate handlers.
        Application.Current.SessionEnding -= OnSessionEnding;
        _notificationService.UnregisterListener(this);
        return Task.CompletedTask;
    }
}
