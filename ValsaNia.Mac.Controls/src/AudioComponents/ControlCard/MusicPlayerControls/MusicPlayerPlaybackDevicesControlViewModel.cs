/*
 * Lists the playback devices of one attached audio component and lets the user switch the active
 * one. Attach resolves the device-selection capability and loads devices when the component is
 * connected. Status-change and devices-changed notifications then reload or clear the list, but
 * only for the attached component. A load awaits the capability for its devices and builds item
 * view models, then replaces the observable collection through the dispatcher and selects the
 * device reported as active. Choosing a device through the command asks the capability to switch,
 * and a rejected switch triggers a reload.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    /// <summary>
    /// The base receives Connected as its only status; CanInteract and the base visibility rules
    /// come from the base class.
    /// </summary>
    public class MusicPlayerPlaybackDevicesControlViewModel : ControlCardControlViewModelBase,
        IControlCardControlViewModel,
        INotificationListner<PlaybackDevicesChangedNotification>
    {
        private readonly IGlobalExceptionHandler _globalExceptionHandler;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
        private readonly IDispatcherService _dispatcherService;

        private IAudioComponent? _audioComponent;
        private IPlaybackDeviceSelectionCapability? _playbackDeviceSelectionCapability;
        /// <summary>
        /// Guards against overlapping loads: LoadPlaybackDevices returns early while it is set, and
        /// the command cannot execute during a load.
        /// </summary>
        private bool _isLoading = false;
        private bool _isLoadingVisibility;
        private bool _noDevicesVisibility;
        /// <summary>
        /// Starts true; a load and a pending switch each set it false and restore it in a finally
        /// block, even on failure.
        /// </summary>
        private bool _isEnabled = true;
        private PlaybackDeviceItemViewModel? _selectedPlaybackDevice;

        public bool IsLoadingVisibility { get => _isLoadingVisibility; set => SetField(ref _isLoadingVisibility, value); }
        public bool NoDevicesVisibility { get => _noDevicesVisibility; set => SetField(ref _noDevicesVisibility, value); }
        public bool IsEnabled { get => _isEnabled; set => SetField(ref _isEnabled, value); }

        public PlaybackDeviceItemViewModel? SelectedPlaybackDevice
        {
            get => _selectedPlaybackDevice;
            set => SetField(ref _selectedPlaybackDevice, value);
        }

        /// <summary>
        /// In this class, the collection is only cleared or filled inside dispatcher InvokeAsync
        /// calls.
        /// </summary>
        public ObservableCollection<PlaybackDeviceItemViewModel> PlaybackDevices { get; } = new ObservableCollection<PlaybackDeviceItemViewModel>();

        public ICommand SelectPlaybackDeviceCommand { get; }

        public MusicPlayerPlaybackDevicesControlViewModel(
            INotificationService notificationService,
            IGlobalExceptionHandler globalExceptionHandler,
            IDispatcherService dispatcherService,
            IAudioComponentCapabilitiesResolver capabilitiesProvider) : base(notificationService, dispatcherService, new[] { AudioComponentStatus.Connected })
        {
            _globalExceptionHandler = globalExceptionHandler;
            _capabilitiesProvider = capabilitiesProvider;
            _dispatcherService = dispatcherService;

            // Execution ignores any parameter that is not a device item. CanExecute also requires
            // CanInteract, no load in progress and IsEnabled.
            SelectPlaybackDeviceCommand = new RelayCommand(item =>
            {
                if (item is PlaybackDeviceItemViewModel device)
                {
                    OnSelectedDeviceChanged(device);
                }
            }, item => CanInteract && !_isLoading && IsEnabled && item is PlaybackDeviceItemViewModel);
        }

        public override async Task Attach(IAudioComponent audioComponent)
        {
            _audioComponent = audioComponent;
            // The capability is null when the component does not offer device selection. It is
            // assigned before UpdateVisibility runs, because the override reads it to hide the
            // card.
            _playbackDeviceSelectionCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IPlaybackDeviceSelectionCapability>();
            await base.Attach(audioComponent);
            UpdateVisibility();

            if (_audioComponent.Status == AudioComponentStatus.Connected && _playbackDeviceSelectionCapability is not null)
            {
                await LoadPlaybackDevices();
            }
        }

        public override async Task Detach()
        {
            await base.Detach();
            // Clearing happens before the references are dropped. A load still awaiting devices
            // then finds _audioComponent null and leaves the list untouched.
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

            // The base handler runs for every notification; only the remaining steps are limited
            // to the attached component.
            if (notification.AudioComponent != _audioComponent)
            {
                return;
            }

            UpdateVisibility();

            // Connected with a capability reloads, and any other status empties the list.
            // Connected without a capability changes nothing.
            if (notification.NewStatus == AudioComponentStatus.Connected && _playbackDeviceSelectionCapability is not null)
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
            // Matching is by id against AttachedAudioComponentId, not by reference as in the
            // status handler.
            if (notification.AudioComponentId != AttachedAudioComponentId)
            {
                return;
            }

            await _dispatcherService.InvokeAsync(async () =>
            {
                await LoadPlaybackDevices();
            });
        }

        private async Task LoadPlaybackDevices()
        {
            // These locals snapshot the fields so that a Detach during the await cannot change
            // them mid-method. The dispatcher step compares the snapshot with the current field.
            var component = _audioComponent;
            var playbackDeviceCapability = _playbackDeviceSelectionCapability;
            if (component is null || playbackDeviceCapability is null || _isLoading)
            {
                return;
            }

            try
            {
                _isLoading = true;
                IsEnabled = false;
                IsLoadingVisibility = true;
                NoDevicesVisibility = false;

                var devices = await playbackDeviceCapability.GetAvailablePlaybackDevices();

                PlaybackDeviceItemViewModel? activeDevice = null;
                var deviceViewModels = new List<PlaybackDeviceItemViewModel>();

                // If several devices report IsActive, the last one becomes the selection; if none
                // does, the selection ends up null.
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
                    // Suppose component A is attached and the load is awaiting devices when Detach
                    // runs. On resume, A no longer equals _audioComponent (now null), so the stale
                    // results are dropped. A status that left Connected is handled the same way.
                    if (component != _audioComponent || component.Status != AudioComponentStatus.Connected)
                    {
                        return;
                    }

                    PlaybackDevices.Clear();
                    foreach (var viewModel in deviceViewModels)
                    {
                        PlaybackDevices.Add(viewModel);
                    }

                    // The selection is raised only after the collection holds the new items, so a
                    // bound list can find the selected item among them.
                    _selectedPlaybackDevice = activeDevice;
                    OnPropertyChanged(nameof(SelectedPlaybackDevice));
                    NoDevicesVisibility = PlaybackDevices.Count == 0;
                });
            }
            catch (Exception ex)
            {
                // Errors are reported without terminating, and the list keeps its previous
                // contents.
                _globalExceptionHandler.HandleException(ex, terminateApplication: false);
            }
            finally
            {
                _isLoading = false;
                IsEnabled = true;
                IsLoadingVisibility = false;
            }
        }

        /// <summary>
        /// Because this is async void, no caller can observe its exceptions, so every failure is
        /// handled by the catch below.
        /// </summary>
        private async void OnSelectedDeviceChanged(PlaybackDeviceItemViewModel deviceItem)
        {
            var component = _audioComponent;
            var playbackDeviceCapability = _playbackDeviceSelectionCapability;
            // A null component is not rejected here. After the await, the selection is applied
            // only if the snapshot still matches the attached component.
            if (!CanInteract || playbackDeviceCapability is null)
            {
                return;
            }

            try
            {
                IsEnabled = false;
                var result = await playbackDeviceCapability.SetActivePlaybackDevice(deviceItem.Id);

                // The selection only moves after the component accepts the switch, and only if the
                // same component is still attached; on failure the list is reloaded, so the active
                // device is shown again.
                if (result.IsSuccess && component == _audioComponent)
                {
                    _selectedPlaybackDevice = deviceItem;
                    OnPropertyChanged(nameof(SelectedPlaybackDevice));
                }
                else if (!result.IsSuccess)
                {
                    // The reload rebuilds the items and reselects whichever device the component
                    // still reports as active. Its own finally also restores IsEnabled.
                    await LoadPlaybackDevices();
                }
            }
            catch (Exception ex)
            {
                _globalExceptionHandler.HandleException(ex, terminateApplication: false);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// A component without device selection always hides the card; otherwise the base class
        /// decides visibility.
        /// </summary>
        protected override void UpdateVisibility()
        {
            if (_playbackDeviceSelectionCapability is null)
            {
                Visibility = false;
                return;
            }

            base.UpdateVisibility();
        }
    }

    /// <summary>
    /// An immutable per-device snapshot; its Id is what SetActivePlaybackDevice receives when this
    /// item is chosen.
    /// </summary>
    public class PlaybackDeviceItemViewModel
    {
        public string Id { get; }
        public string Name { get; }
        public string DeviceIcon { get; }

        public PlaybackDeviceItemViewModel(PlaybackDeviceInfo deviceInfo)
        {
            Id = deviceInfo.Id;
            Name = deviceInfo.Name;
            // Speaker maps to its own glyph; every other type shares a single glyph.
            DeviceIcon = GetDeviceIcon(deviceInfo.Type);
        }

        /// <summary>
        /// Unknown device types fall back to the same glyph as TV.
        /// </summary>
        private static string GetDeviceIcon(PlaybackDeviceType type)
        {
            return type switch
            {
                PlaybackDeviceType.Speaker => "\uE7F4",
                PlaybackDeviceType.TV => "\uE7F5",
                _ => "\uE7F5"
            };
        }
    }
}
