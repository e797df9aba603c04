/*
 * Decides whether to show a feedback dialog. Between activation and deactivation it tracks whether
 * any audio component controller reached Connected and whether Windows is ending the user session.
 * ShowFeedbackPromptIfNeeded opens the modal dialog only when neither has happened. ActivateAsync
 * and DeactivateAsync attach and detach both the session-ending handler and the notification
 * listener.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.UserFeedback.Controls;
using ValsaNia.Features.UserFeedback.Services;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.UserFeedback;

internal class UserFeedbackFeature(
	INotificationService notificationService,
	IProductInformationCatalog productInformationCatalog,
	IConnectionFeedbackReporter connectionFeedbackReporter) : IUserFeedbackFeature
	, INotificationListner<AudioComponentControllerStateChangedNotification>
{
	private readonly INotificationService _notificationService = notificationService;
	private readonly IProductInformationCatalog _productInformationCatalog = productInformationCatalog;
	private readonly IConnectionFeedbackReporter _connectionFeedbackReporter = connectionFeedbackReporter;

	private bool _isWindowsShuttingDown;

	/// <summary>
	/// Only ever set to true. It is written by the notification handler and read in
	/// ShowFeedbackPromptIfNeeded without locking; volatile keeps the latest write visible across
	/// threads.
	/// </summary>
	private volatile bool _hasConnectedToDevice;

	public string DisplayName => "User Feedback";

	public Task ActivateAsync()
	{
		System.Windows.Application.Current.SessionEnding += OnSessionEnding;
		_notificationService.RegisterListener(this);

		return Task.CompletedTask;
	}

	public Task HandleNotification(AudioComponentControllerStateChangedNotification notification)
	{
		// Other states, including a later disconnect, leave the flag set, so one connection during
		// the run is enough to suppress the prompt.
		if(notification.NewState == AudioComponentControlState.Connected)
		{
			_hasConnectedToDevice = true;
		}

		return Task.CompletedTask;
	}

	private void OnSessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
	{
		// Once this is set, the prompt is never shown, so no modal dialog appears during logoff or
		// shutdown.
		_isWindowsShuttingDown = true;
	}

	public void ShowFeedbackPromptIfNeeded()
	{
		if(_isWindowsShuttingDown || _hasConnectedToDevice)
		{
			return;
		}

		// ShowDialog blocks the caller until the user closes the dialog.
		new UserFeedbackDialog(_productInformationCatalog, _connectionFeedbackReporter).ShowDialog();
	}

	public Task DeactivateAsync()
	{
		System.Windows.Application.Current.SessionEnding -= OnSessionEnding;
		_notificationService.UnregisterListener(this);

		return Task.CompletedTask;
	}
}
