/*
 * Decides whether to ask for feedback at shutdown. It notes when an audio component controller
 * reports the Connected state, and if the app closes because the main window closed with no such
 * connection during the run, it shows a feedback dialog. Listening starts in ActivateAsync and
 * stops in DeactivateAsync.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.UserFeedback.Services;

namespace ValsaNia.Features.UserFeedback
{
    internal partial class UserFeedbackFeature : IUserFeedbackFeature, INotificationListner<AudioComponentControllerStateChangedNotification>
    {
        public string DisplayName => "User Feedback";

        public UserFeedbackFeature(
            INotificationService notificationService,
            IProductInformationCatalog productInformationCatalog,
            IConnectionFeedbackReporter connectionFeedbackReporter,
            IApplicationShutdownContext shutdownContext)
            : this(notificationService, shutdownContext, () =>
            {
                var dialog = new Controls.UserFeedbackDialog(productInformationCatalog, connectionFeedbackReporter);
                dialog.ShowDialog();
            })
        {
        }

        internal UserFeedbackFeature(
            INotificationService notificationService,
            IApplicationShutdownContext shutdownContext,
            Action showFeedbackDialog)
        {
            _notificationService = notificationService;
            _shutdownContext = shutdownContext;
            _showFeedbackDialog = showFeedbackDialog;
        }

        public Task ActivateAsync()
        {
            _notificationService.RegisterListener(this, suppressIfDuplicate: false);
            return Task.CompletedTask;
        }

        public Task HandleNotification(AudioComponentControllerStateChangedNotification notification)
        {
            if (notification.NewState == AudioComponentControlState.Connected)
            {
                // The flag is never cleared, so one connection at any point in the run suppresses
                // the prompt.
                _hasConnectedToDevice = true;
            }
            return Task.CompletedTask;
        }

        public void ShowFeedbackPromptIfNeeded()
        {
            // Example: a shutdown for any other reason, or one after a connection, returns without
            // showing anything.
            if (_shutdownContext.Reason != ApplicationShutdownReason.MainWindowClosed || _hasConnectedToDevice)
            {
                return;
            }
            // The default action calls ShowDialog, which blocks the caller until the dialog
            // closes.
            _showFeedbackDialog();
        }

        public Task DeactivateAsync()
        {
            _notificationService.UnregisterListener(this);
            return Task.CompletedTask;
        }
    }
}
