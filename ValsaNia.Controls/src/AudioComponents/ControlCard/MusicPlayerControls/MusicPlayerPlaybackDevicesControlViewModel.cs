/*
 * A view model that lists the playback devices an attached component can output to, shows the
 * active one as selected, and switches devices when the user picks another. On attach, it resolves
 * the device selection capability and loads the list if the component is Connected. The list is
 * reloaded on device-change notifications and on reconnection, and cleared on disconnection or
 * detach. Two flags coordinate the work. One blocks overlapping loads. The other keeps selection
 * changes made during a reload from being sent back to the component as user choices. Each device
 * is wrapped in an immutable item holding its id, name and an icon glyph.
 */
using System.Windows;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using System.Collections.ObjectModel;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    public class MusicPlayerPlaybackDevicesControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel, INotificationListner<PlaybackDevicesChangedNotification>
    {
        private readonly IGlobalExceptionHandler _globalExceptionHandler;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
        private readonly IDispatcherService _dispatcherService;

        /// <summary>
        /// Kept apart from the base's attached component so Detach can null it and status
        /// notifications can be matched by reference.
        /// </summary>
        private IAudioComponent? _audioComponent;
        private IPlaybackDeviceSelectionCapability? _playbackDeviceSelectionCapability;

        private Visibility _isLoadingVisibility = Visibility.Collapsed;
        public Visibility IsLoadingVisibility
        {
            get => _isLoadingVisibility;
            set => SetField(ref _isLoadingVisibility, value);
        }


        private Visibility _noDevicesVisibility = Visibility.Collapsed;
        public Visibility NoDevicesVisibility
        {
            get => _noDevicesVisibility;
            set => SetField(ref _noDevicesVisibility, value);
        }

        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetField(ref _isEnabled, value);
        }

        public ObservableCollection<PlaybackDeviceItemViewModel> PlaybackDevices { get; } = new ObservableCollection<PlaybackDeviceItemViewModel>();

        /// <summary>
        /// True while a load is in progress; a second load requested meanwhile returns immediately
        /// and is dropped, not queued.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// While true, writes to SelectedPlaybackDevice, such as a bound list adjusting its
        /// selection during Clear and Add, are stored without asking the component to switch.
        /// </summary>
        private bool _isChangingSelection;

        private PlaybackDeviceItemViewModel? _selectedPlaybackDevice;
        public PlaybackDeviceItemViewModel? SelectedPlaybackDevice
        {
            get => _selectedPlaybackDevice;
            set
            {
                // The switch request fires only for a real change to a non-null item outside a
                // reload; a null selection never triggers it.
                if (SetField(ref _selectedPlaybackDevice, value) && value != null && !_isChangingSelection)
                {
                    OnSelectedDeviceChanged(value);
                }
            }
        }

        public MusicPlayerPlaybackDevicesControlViewModel(
            INotificationService notificationService,
            IGlobalExceptionHandler globalExceptionHandler,
            IDispatcherService dispatcherService,
            IAudioComponentCapabilitiesResolver capabilitiesProvider)
            : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
        {
            _globalExceptionHandler = globalExceptionHandler;
            _capabilitiesProvider = capabilitiesProvider;
            _dispatcherService = dispatcherService;
        }

        public override async Task Attach(IAudioComponent? audioComponent)
        {
            _audioComponent = audioComponent;
            _playbackDeviceSelectionCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IPlaybackDeviceSelectionCapability>();

            await base.Attach(audioComponent);
            UpdateVisibility();
            if (_audioComponent.Status == AudioComponentStatus.Connected && _playbackDeviceSelectionCapability != null)
            {
                await LoadPlaybackDevices();
            }
        }

        public override async Task Detach()
        {
            await base.Detach();

            // The bound collection is cleared on the dispatcher before the capability and
            // component references are dropped.
            await _dispatcherService.InvokeAsync(() =>
            {
                PlaybackDevices.Clear();
            });
            _playbackDeviceSelectionCapability = null;
            _audioComponent = null;
        }

        protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
        {
            await base.OnAudioComponentStatusChangedNotification(notification);

            // Compared by reference with the component captured in Attach; after Detach this field
            // is null.
            if (notification.AudioComponent != _audioComponent) return;

            UpdateVisibility();

            // A Connected component with the capability reloads, and any other status empties the
            // list; Connected without the capability changes nothing beyond visibility.
            if (notification.NewStatus == AudioComponentStatus.Connected && _playbackDeviceSelectionCapability != null)
            {
                await LoadPlaybackDevices();
            }
            else if (notification.NewStatus != AudioComponentStatus.Connected)
            {
                await _dispatcherService.InvokeAsync(() =>
                {
                    PlaybackDevices.Clear();
                });
            }
        }

        public async Task HandleNotification(PlaybackDevicesChangedNotification notification)
        {
            // Matched by id against the base's attached component, unlike the status handler
            // above.
            if (notification.AudioComponentId != AttachedAudioComponentId) return;

            await _dispatcherService.InvokeAsync(async () =>
            {
                await LoadPlaybackDevices();
            });
        }

        private async Task LoadPlaybackDevices()
        {
            if (_playbackDeviceSelectionCapability == null || _isLoading) return;

            try
            {
                _isLoading = true;
                _isChangingSelection = true;
                IsEnabled = false;
                IsLoadingVisibility = Visibility.Visible;
                NoDevicesVisibility = Visibility.Collapsed;

                // The item view models are built before the dispatcher call, so only the
                // collection swap runs on the UI thread. If several devices report IsActive, the
                // last one in the list ends up selected; if none does, the selection becomes null.
                var devices = await _playbackDeviceSelectionCapability.GetAvailablePlaybackDevices();
                PlaybackDeviceItemViewModel? activeDevice = null;
                var deviceViewModels = new List<PlaybackDeviceItemViewModel>();

                foreach (var device in devices)
                {
                    var viewModel = new PlaybackDeviceItemViewModel(device);
                    deviceViewModels.Add(viewModel);

                    if (device.IsActive)
                    {
                        activeDevice = viewModel;
                    }
                }

                await _dispatcherService.InvokeAsync(() =>
                {
                    PlaybackDevices.Clear();
                    foreach (var vm in deviceViewModels)
                    {
                        PlaybackDevices.Add(vm);
                    }

                    // The backing field is written directly and the change is raised by hand, so
                    // the setter never runs OnSelectedDeviceChanged here. For example, three
                    // devices with the second active give three items, the second selected, and
                    // the empty-list message hidden; zero devices show that message with no
                    // selection.
                    _selectedPlaybackDevice = activeDevice;
                    OnPropertyChanged(nameof(SelectedPlaybackDevice));

                    NoDevicesVisibility = PlaybackDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                // On failure the collection keeps whatever it held before; the finally block still
                // clears both flags and re-enables the control.
                _globalExceptionHandler.HandleException(ex, false);
            }
            finally
            {
                _isLoading = false;
                _isChangingSelection = false;
                IsEnabled = true;
                IsLoadingVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Async void, so every exception has to be caught here; the control is disabled while the
        /// switch request is pending.
        /// </summary>
        private async void OnSelectedDeviceChanged(PlaybackDeviceItemViewModel deviceItem)
        {
            if (_playbackDeviceSelectionCapability == null) return;

            try
            {
                IsEnabled = false;
                var success = await _playbackDeviceSelectionCapability.SetActivePlaybackDevice(deviceItem.Id);
                if (success.IsSuccess)
                {
                    // Re-raising the change makes the view reflect the selection the component
                    // accepted.
                    _selectedPlaybackDevice = deviceItem;
                    OnPropertyChanged(nameof(SelectedPlaybackDevice));
                }
                else
                {
                    // When the component refuses the switch, the list is reloaded so the selection
                    // goes back to the device the component reports as active.
                    await LoadPlaybackDevices();
                }
            }
            catch (Exception ex)
            {
                _globalExceptionHandler.HandleException(ex, false);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        protected override void UpdateVisibility()
        {
            // Without the device selection capability the control stays collapsed, and the base
            // visibility rules are skipped.
            if (_playbackDeviceSelectionCapability == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            base.UpdateVisibility();
        }
    }

    public class PlaybackDeviceItemViewModel
    {
        public string Id { get; }
        public string Name { get; }
        public string DeviceIcon { get; }

        public PlaybackDeviceItemViewModel(PlaybackDeviceInfo deviceInfo)
        {
            Id = deviceInfo.Id;
            Name = deviceInfo.Name;
            DeviceIcon = GetDeviceIcon(deviceInfo.Type);
        }

        /// <summary>
        /// Smartphone and Unknown share one glyph, Computer, TV and any unlisted type share
        /// another, and Speaker has its own.
        /// </summary>
        private static string GetDeviceIcon(PlaybackDeviceType type)
        {
            return type switch
            {
                PlaybackDeviceType.Smartphone => "\uE7F4",
                PlaybackDeviceType.Speaker => "\uE8EA",
                PlaybackDeviceType.Computer => "\uE7F5",
                PlaybackDeviceType.Unknown => "\uE7F4",
                PlaybackDeviceType.TV => "\uE7F5",
                _ => "\uE7F5"
            };
        }
    }
}
