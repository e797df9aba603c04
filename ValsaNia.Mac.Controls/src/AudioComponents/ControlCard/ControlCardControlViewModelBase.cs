/*
 * Provides a base for control-card view models that tie themselves to one audio component and show
 * or hide with its status. Attach stores the component, registers the instance with the
 * notification service and recomputes visibility; Detach unregisters, clears the component and
 * hides the card. Status-changed and now-playing notifications go on only when their component id
 * matches the attached one, and then reach virtual hooks that subclasses override. Visibility is
 * true only while the attached component's status is among the statuses given to the constructor.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using System;
using System.Threading.Tasks;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public abstract class ControlCardControlViewModelBase : BaseViewModel,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner,
    INotificationListner<NowPlayingChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private bool _visibility;
    /// <summary>
    /// Statuses for which the card is shown; an empty list keeps the card hidden for every status.
    /// </summary>
    private readonly AudioComponentStatus[] _visibleForStatuses;
    public IAudioComponent? AttachedAudioComponent { get; private set; }
    public string? AttachedAudioComponentId => AttachedAudioComponent?.Id;
    /// <summary>
    /// False while detached, because a null component's status never equals Connected; the
    /// InteractionAllowed delegate is only evaluated when the status is Connected.
    /// </summary>
    protected bool CanInteract => AttachedAudioComponent?.Status == AudioComponentStatus.Connected &&
                                  InteractionAllowed();
    public bool Visibility
    {
        get { return _visibility;  }
        protected set { 
            SetVisibility(value);
            
        }
    }

    /// <summary>
    /// Writes only on an actual change, and hands the write to the dispatcher service instead of
    /// setting the field on the calling thread.
    /// </summary>
    private void SetVisibility(bool newValue)
    {
        if (_visibility != newValue)
        {
            _dispatcherService.Invoke(() => SetField(ref _visibility, newValue, nameof(Visibility)));
        }
    }

    protected ControlCardControlViewModelBase(INotificationService notificationService, IDispatcherService dispatcherService,params AudioComponentStatus[] visibleForStatuses)
    {
        _notificationService = notificationService;
        _dispatcherService = dispatcherService;
        _visibleForStatuses = visibleForStatuses;
    }

    /// <summary>
    /// The component is stored before registering, so a notification that arrives straight away
    /// already finds the matching id; visibility is then computed from the current status.
    /// </summary>
    public virtual Task Attach(IAudioComponent audioComponent)
    {
        AttachedAudioComponent = audioComponent;
        _notificationService.RegisterListener(this);
        UpdateVisibility();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unregistering before the component is cleared stops further notifications for this instance;
    /// setting Visibility to false does nothing if the card was already hidden.
    /// </summary>
    public virtual Task Detach()
    {
        _notificationService.UnregisterListener(this);
        AttachedAudioComponent = null;
        Visibility = false;
        return Task.CompletedTask;
    }

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        // While detached the attached id is null, so notifications for any component that has an
        // id are dropped.
        if(notification.AudioComponent.Id != AttachedAudioComponentId)
        {
            return Task.CompletedTask;
        }

        return OnAudioComponentStatusChangedNotification(notification);
    }

    protected virtual Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        UpdateVisibility();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: with only Connected given to the constructor, a component reporting Connected
    /// yields true and any other status yields false; after Detach the component is null and the
    /// value is false.
    /// </summary>
    protected virtual void UpdateVisibility()
    {
        var value = false;
        var audioComponent = AttachedAudioComponent;
        if (audioComponent is not null && _visibleForStatuses.Contains(audioComponent.Status))
        {
            value = true;
        }

        if (value != Visibility)
        {
            Visibility = value;
        }
    }

    public Task HandleNotification(NowPlayingChangedNotification notification)
    {
        if (notification.AudioComponentId != AttachedAudioComponentId)
        {
            return Task.CompletedTask;
        }
        return OnNowPlayingChangedNotification(notification);
    }

    /// <summary>
    /// Does nothing by default; subclasses override it to react to now-playing changes for their
    /// component.
    /// </summary>
    protected virtual Task OnNowPlayingChangedNotification(NowPlayingChangedNotification notification)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Extra gate for CanInteract that owners may replace; by default, only the Connected status
    /// matters.
    /// </summary>
    public Func<bool> InteractionAllowed { get; set; } = () => true;
}
