/*
 * Delivers notifications to listeners, which are registered per notification type by finding each
 * closed INotificationListner<T> interface on the listener's runtime type. Registrations live in a
 * dictionary guarded by _lock. Notify sends AudioComponentStatusChangedNotification through a
 * per-component chain, so one component's status changes are delivered in order; every other
 * notification is dispatched at once. Dispatch copies the matching registrations, then awaits each
 * handler in turn, either directly or through the dispatcher, and passes any failure to the global
 * exception handler.
 */
using System.Reflection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Infrastructure.Notifications;

public class NotificationService : INotificationService
{
	private readonly IDispatcherService _dispatcherService;
	private readonly IGlobalExceptionHandler _globalExceptionHandler;
	/// <summary>
	/// Resolved from the service provider on first access, which happens in LogHandledNotification,
	/// not at construction.
	/// </summary>
	private readonly Lazy<IGeneralUserSettings> _generalUserSettings;
	private readonly ILogger<NotificationService> _logger;
	private readonly object _lock = new object();
	/// <summary>
	/// Keyed by the exact notification type, and lookups use notification.GetType(). A listener for
	/// a base notification type therefore never receives derived notifications.
	/// </summary>
	private readonly Dictionary<Type, List<ListenerRegistration>> _listenersByNotificationType = new();
	private readonly object _audioComponentStatusNotificationLock = new object();
	/// <summary>
	/// Holds the last queued delivery task for each component Id, with Ids compared ordinally.
	/// </summary>
	private readonly Dictionary<string, Task> _audioComponentStatusNotificationTails = new(StringComparer.Ordinal);

	public NotificationService(IDispatcherService dispatcherService,
		IGlobalExceptionHandler globalExceptionHandler,
		IServiceProvider serviceProvider,
		ILogger<NotificationService> logger)
	{
		_dispatcherService = dispatcherService;
		_globalExceptionHandler = globalExceptionHandler;
		_generalUserSettings = new Lazy<IGeneralUserSettings>(
			() => serviceProvider.GetRequiredService<IGeneralUserSettings>());
		_logger = logger;
	}

	public void RegisterListener(INotificationListner listener, bool distpatchOnMainThread = false)
	{
		lock(_lock)
		{
			// A listener implementing INotificationListner<A> and INotificationListner<B> gets one
			// registration in each of the two lists.
			var handlerInfos = ResolveHandlerInfos(listener.GetType());

			foreach(var handlerInfo in handlerInfos)
			{
				if(!_listenersByNotificationType.TryGetValue(handlerInfo.NotificationType, out var registrations))
				{
					registrations = new List<ListenerRegistration>();
					_listenersByNotificationType[handlerInfo.NotificationType] = registrations;
				}

				// Avoid registering the same listener twice for the same notification type
				if(!registrations.Any(r => ReferenceEquals(r.Listener, listener)))
				{
					registrations.Add(new ListenerRegistration(listener, distpatchOnMainThread, handlerInfo.HandleMethod));
				}
			}
		}
	}

	public void UnregisterListener(INotificationListner listener)
	{
		lock(_lock)
		{
			foreach(var registrations in _listenersByNotificationType.Values)
			{
				// Emptied lists stay in the dictionary, and dispatch then finds no listeners in
				// them.
				registrations.RemoveAll(r => ReferenceEquals(r.Listener, listener));
			}
		}
	}

	public Task Notify(INotification notification)
	{
		if(notification is AudioComponentStatusChangedNotification statusNotification)
		{
			return QueueAudioComponentStatusNotification(statusNotification);
		}

		return DispatchNotification(notification);
	}

	/// <summary>
	/// Chains each delivery onto the component's previous tail. For notifications N1 and N2 on the
	/// same Id, N2's dispatch starts only after N1's whole async dispatch completes, because Unwrap
	/// waits for the inner task. The continuation runs even when the previous task faulted.
	/// </summary>
	private Task QueueAudioComponentStatusNotification(AudioComponentStatusChangedNotification notification)
	{
		Task delivery;
		lock(_audioComponentStatusNotificationLock)
		{
			var componentId = notification.AudioComponent.Id;
			var previousDelivery = _audioComponentStatusNotificationTails.GetValueOrDefault(
				componentId,
				Task.CompletedTask);
			delivery = previousDelivery
				.ContinueWith(_ => DispatchNotification(notification), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)
				.Unwrap();
			_audioComponentStatusNotificationTails[componentId] = delivery;
		}

		// Clears the entry once this delivery finishes, so the dictionary does not keep finished
		// tasks.
		delivery.ContinueWith(
			_ => RemoveCompletedAudioComponentStatusNotification(notification.AudioComponent.Id, delivery),
			CancellationToken.None,
			TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);

		return delivery;
	}

	private void RemoveCompletedAudioComponentStatusNotification(string componentId, Task delivery)
	{
		lock(_audioComponentStatusNotificationLock)
		{
			// If a newer notification was queued meanwhile, the tail is a different task and is
			// left in place.
			if(_audioComponentStatusNotificationTails.TryGetValue(componentId, out var currentTail)
				&& ReferenceEquals(currentTail, delivery))
			{
				_audioComponentStatusNotificationTails.Remove(componentId);
			}
		}
	}

	private async Task DispatchNotification(INotification notification)
	{
		List<ListenerRegistration> listeners;
		lock(_lock)
		{
			if(!_listenersByNotificationType.TryGetValue(notification.GetType(), out var registered))
			{
				return;
			}

			// The copy lets handlers register or unregister during dispatch, and lets the lock be
			// released before any await.
			listeners = registered.ToList();
		}

		LogHandledNotification(notification, listeners);

		// Listeners are awaited one after another in registration order. A failing listener does
		// not stop the rest.
		foreach(var registration in listeners)
		{
			try
			{
				if(registration.DispatchOnMainThread)
				{
					await _dispatcherService.InvokeAsync(async () =>
					{
						// Assumes HandleNotification returns a Task; a handler that throws
						// synchronously surfaces as TargetInvocationException.
						await (Task)registration.HandleMethod.Invoke(registration.Listener, [notification])!;
					});
				}
				else
				{
					await (Task)registration.HandleMethod.Invoke(registration.Listener, [notification])!;
				}
			}
			catch(TargetInvocationException exeception)
			{
				// Reports the handler's own exception rather than the reflection wrapper.
				_globalExceptionHandler.HandleException(exeception.InnerException ?? exeception, true);
			}
			catch(Exception exception)
			{
				_globalExceptionHandler.HandleException(exception, true);
			}
		}
	}

	private static List<HandlerInfo> ResolveHandlerInfos(Type listenerType)
	{
		var handlerInfos = new List<HandlerInfo>();

		// Only closed generic forms of INotificationListner<> count.
		var listenerInterfaces = listenerType.GetInterfaces()
			.Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotificationListner<>));

		foreach(var listenerInterface in listenerInterfaces)
		{
			var notificationType = listenerInterface.GetGenericArguments()[0];
			var handleMethod = listenerInterface.GetMethod(nameof(INotificationListner<>.HandleNotification));

			if(handleMethod != null)
			{
				handlerInfos.Add(new HandlerInfo(notificationType, handleMethod));
			}
		}

		return handlerInfos;
	}

	private void LogHandledNotification(INotification notification, List<ListenerRegistration> listenersCopy)
	{
		// Per-listener trace lines are written only while extended logging is enabled.
		if(!_generalUserSettings.Value.ExtendedLoggingEnabled)
		{
			return;
		}

		_logger.LogTrace($"Dispatching Notification {notification.GetType().Name} {notification} to {listenersCopy.Count} listeners: ");

		foreach(var listenerRegistration in listenersCopy)
		{
			_logger.LogTrace($"  {notification.GetType().Name} -> {listenerRegistration.Listener.GetType().Name}.{listenerRegistration.HandleMethod.Name}()");
		}
	}

	private record ListenerRegistration(INotificationListner Listener, bool DispatchOnMainThread, MethodInfo HandleMethod);
	private record HandlerInfo(Type NotificationType, MethodInfo HandleMethod);
}
