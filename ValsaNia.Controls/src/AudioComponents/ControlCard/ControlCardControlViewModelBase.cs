/*
 * A view-model base for a control card that follows one attached audio component, listens for
 * status-change and now-playing notifications, and shows the card only while that component's
 * status is in a set given at construction. Attach stores the component, registers for
 * notifications and computes visibility; Detach unregisters and clears the component. Status
 * notifications for other components are ignored, matching ones recompute visibility, and each
 * visibility change is applied through the dispatcher service.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Controls.AudioComponents.ControlCard {

    /// <summary>
    /// Base class for control card view models.
    /// </summary>
    public abstract class ControlCardControlViewModelBase : BaseViewModel, INotificationListner<AudioComponentStatusChangedNotification>, 
                                                            INotificationListner<NowPlayingChangedNotification> {

        private readonly INotificationService _notificationService;
        private readonly IDispatcherService _dispatcherService;
        private Visibility _visibility = Visibility.Collapsed;
        /// <summary>
        /// The statuses for which the card is Visible; if none are passed, the card always stays
        /// Collapsed.
        /// </summary>
        private readonly AudioComponentStatus[] _visibleForStatuses;


        public IAudioComponent? AttachedAudioComponent { get; private set; }
        public string? AttachedAudioComponentId => AttachedAudioComponent?.Id;
        public Visibility Visibility { get => _visibility; protected set => SetVisibility(value); }

        private void SetVisibility (Visibility newValue) {
            if (_visibility != newValue) {
                // The field is set and the change raised inside the dispatcher's Invoke; an equal
                // value skips the dispatch entirely.
                _dispatcherService.Invoke(() => SetField (ref _visibility, newValue, nameof(Visibility)));
            }
        }


        protected ControlCardControlViewModelBase(INotificationService notificationService, IDispatcherService dispatcherService, params AudioComponentStatus[] visibleForStatuses ) {
            _notificationService = notificationService;
            _dispatcherService = dispatcherService;
            _visibleForStatuses = visibleForStatuses;
        }


        public virtual Task Attach(IAudioComponent audioComponent) {
            AttachedAudioComponent = audioComponent;
            // The component is stored before registering, so a notification handled right away
            // already compares against the new Id.
            _notificationService.RegisterListener(this, false);
            UpdateVisibility ();
            return Task.CompletedTask;
        }

        public virtual Task Detach() {
            _notificationService.UnregisterListener(this);
            // Visibility is not reset here, so the card keeps whatever value it last had.
            AttachedAudioComponent = null;
            return Task.CompletedTask;
        }


        public Task HandleNotification(AudioComponentStatusChangedNotification notification) {
            // With nothing attached the Id is null, so the notification is dropped unless the
            // notifying component's Id is also null.
            if (notification.AudioComponent.Id != AttachedAudioComponentId) return Task.CompletedTask;
            return OnAudioComponentStatusChangedNotification (notification);
        }


        /// <summary>
        /// Override in derived classes to handle component status changes.
        /// </summary>
        /// <param name="notification">The notification containing the audio component and its current and previous status.</param>
        protected virtual Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification) {
            UpdateVisibility ();
            return Task.CompletedTask;
        }

        protected virtual void UpdateVisibility() {
            Visibility newVisibility = Visibility.Collapsed;
            // A missing component, or a status not in the list, gives Collapsed.
            if (AttachedAudioComponent is not null && _visibleForStatuses.Contains(AttachedAudioComponent.Status)) {
                    newVisibility = Visibility.Visible;
            }
            if (newVisibility != Visibility) Visibility = newVisibility;
        }


        /// <summary>
        /// Unlike status notifications, these are passed on with no Id check, so overrides must
        /// filter by component themselves.
        /// </summary>
        public Task HandleNotification(NowPlayingChangedNotification notification) {
            return OnNowPlayingChangedNotification (notification);
        }

        /// <summary>
        /// Does nothing by default.
        /// </summary>
        protected virtual Task OnNowPlayingChangedNotification(NowPlayingChangedNotification notification) {
            return Task.CompletedTask;
        }


    }
}
