/*
 * Presents the desktop window's state by mirroring the device service's DeviceBrowserState into
 * bindable properties, amplifier and player selectors, control cards and commands, and by routing
 * between audio and settings pages through a NavigationJournal. Device and license changes are
 * marshalled through the dispatcher. They then rebuild the selectors and cards and finish in
 * Notify, which raises PropertyChanged for all properties and re-queries every command created
 * through Command. When a service provider is given, it also wires the control card workspace,
 * connection recovery and a ShowSettingsCommand handler, and Dispose detaches these again.
 * UiCommand wraps an async action and refuses to start a second run while one is still executing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Settings.Commands;
using ICommandHandlerRegistrar = ValsaNia.Contracts.Features.Commands.ICommandHandlerRegistrar;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Desktop.Devices;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Features.AudioComponents.Commands;
using ValsaNia.Presentation;
using ValsaNia.Presentation.ControlCards;
using ValsaNia.Presentation.Navigation;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Settings;

namespace ValsaNia.Desktop.Presentation;

internal sealed class DesktopViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Shared fallback for a role card that has no controls, so the capability checks read the
    /// flags of an empty DeviceControls instead of dereferencing null.
    /// </summary>
    private static readonly DeviceControls Unavailable = new();
    private readonly DesktopDeviceService _devices;
    private readonly DesktopLicenseProvider _license;
    private readonly IDispatcherService _dispatcher;
    /// <summary>
    /// Every UiCommand built through Command is kept here so Notify can refresh all of their
    /// CanExecute states at once; Back and Forward are not in this list and are refreshed by
    /// OnNavigated instead.
    /// </summary>
    private readonly List<UiCommand> _commands = [];
    /// <summary>
    /// Latest snapshot from the device service, replaced as a whole in Apply; most properties read
    /// straight from it.
    /// </summary>
    private DeviceBrowserState _state;
    /// <summary>
    /// Set by Dispose; Apply, the license callback and Notify check it because dispatcher work
    /// queued earlier can still run after disposal.
    /// </summary>
    private bool _disposed;
    private readonly DesktopCardUtilities? _cardUtilities;
    private readonly DesktopConnectionRecoveryPresentation? _recovery;
    internal DesktopControlCardWorkspace? ControlCards { get; }
    public ObservableCollection<Control> AmplifierControlViews { get; } = [];
    public ObservableCollection<Control> PlayerControlViews { get; } = [];
    public NavigationJournal Navigation { get; } = new();
    public SettingsWorkspaceViewModel? Settings { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DesktopViewModel(
        DesktopDeviceService devices,
        DesktopLicenseProvider license,
        IDispatcherService dispatcher,
        IServiceProvider? services = null)
    {
        _devices = devices;
        _license = license;
        _dispatcher = dispatcher;
        // Without a service provider there is no card workspace, recovery or settings handler; the
        // view collections keep their empty defaults and both recovery properties stay null.
        if (services is not null)
        {
            ControlCards = new DesktopControlCardWorkspace(services);
            AmplifierControlViews = ControlCards.AmplifierControls;
            PlayerControlViews = ControlCards.PlayerControls;
            _cardUtilities = services.GetRequiredService<DesktopCardUtilities>();
            _cardUtilities.OpenSettingsRequested += OpenDeviceSettings;
            _recovery = services.GetRequiredService<DesktopConnectionRecoveryPresentation>();
            _recovery.Changed += Notify;
            _recovery.OpenSettingsRequested += OpenDeviceSettings;
            // Components ask for their settings page (e.g. an online music service's own page)
            // through ShowSettingsCommand.
            services.GetRequiredService<ICommandHandlerRegistrar>().RegisterHandler(new ShowSettingsCommand().Id, async command =>
            {
                var show = (ShowSettingsCommand)command;
                // Navigation goes through the dispatcher, and a command without OpenTab opens the
                // "general" tab.
                await _dispatcher.InvokeAsync(() => Navigation.Navigate(new NavigationLocation(show.OpenTab ?? "general", show.ContextId)));
                return OperationResult.Success();
            });
        }
        // Seeded before the commands and the first Apply so property getters and the sameAmplifier
        // comparison in Apply have a previous state to read.
        _state = devices.State;
        OpenSettings = Command(() =>
        {
            Navigation.Navigate(new NavigationLocation("favorite-devices"));
            return Task.CompletedTask;
        }, () => true);
        // These ActionCommands are not registered in _commands, so only navigation events refresh
        // their enabled state.
        Back = new ActionCommand(Navigation.Back, () => Navigation.CanGoBack);
        Forward = new ActionCommand(Navigation.Forward, () => Navigation.CanGoForward);
        AmplifierSelector = CreateSelector(AudioComponentType.Amplifier, "Select an amplifier");
        PlayerSelector = CreateSelector(AudioComponentType.MusicPlayer, "Select a music player");
        Navigation.Navigated += OnNavigated;
        VolumeDown = Control(AudioControlAction.VolumeDown, () => AmplifierControls.CanDecreaseVolume);
        VolumeUp = Control(AudioControlAction.VolumeUp, () => AmplifierControls.CanIncreaseVolume);
        Mute = Control(AudioControlAction.Mute, () => AmplifierControls.CanMute);
        PlayPause = Control(AudioControlAction.PlayPause, () => PlayerControls.CanPlayPause);
        Previous = Control(AudioControlAction.Previous, () => PlayerControls.CanNavigate);
        Next = Control(AudioControlAction.Next, () => PlayerControls.CanNavigate);
        // Passes the chosen input's id, or null when nothing is selected; like the other device
        // commands it is disabled while the device service or license provider is busy.
        SelectInput = Command(() => devices.ExecuteAsync(AudioControlAction.SelectInput, SelectedInput?.Id), () =>
            !Busy && !_license.Busy && AmplifierControls.CanSelectInput);
        VolumeCard = new ValsaNia.Presentation.ControlCards.VolumeCardViewModel(VolumeDown, VolumeUp, Mute);
        InputCard = new ValsaNia.Presentation.ControlCards.InputCardViewModel(SelectInput);
        PlaybackCard = new ValsaNia.Presentation.ControlCards.PlaybackCardViewModel(Previous, PlayPause, Next);
        // Forwards only SelectedInput changes, so SelectInput's enabled state and the
        // SelectedInput binding refresh when the user picks another input.
        InputCard.PropertyChanged += OnInputChanged;
        // Cards are ordered by each definition's default order; no saved order is kept for these
        // cards.
        AmplifierCards = new ValsaNia.Presentation.ControlCards.IControlCardViewModel[] { VolumeCard, InputCard }
            .OrderBy(card => ValsaNia.Presentation.ControlCards.ControlCardDefinitions.GetOrderRank(card.Definition.Key, card.Definition.DefaultOrder, [])).ToArray();
        // Handlers are attached before Start so a change raised once the service starts reaches
        // this model; Apply then runs synchronously with the current state.
        devices.Changed += OnDevicesChanged;
        license.Changed += OnLicenseChanged;
        devices.Start();
        Apply(devices.State);
    }

    public IReadOnlyList<ValsaNia.Presentation.ControlCards.IControlCardViewModel> AmplifierCards { get; }
    public ValsaNia.Presentation.ControlCards.VolumeCardViewModel VolumeCard { get; }
    public ValsaNia.Presentation.ControlCards.InputCardViewModel InputCard { get; }
    public ValsaNia.Presentation.ControlCards.PlaybackCardViewModel PlaybackCard { get; }
    public string NowPlayingTitle => ValsaNia.Presentation.ControlCards.ControlCardDefinitions.NowPlaying.Title;
    public DeviceControls Controls => _state.Controls;
    public bool HasAmplifierRecovery => AmplifierRecovery is not null;
    public bool HasPlayerRecovery => PlayerRecovery is not null;
    /// <summary>
    /// Each role looks up the recovery presentation for the id currently selected in that role;
    /// without services both return null and the Has flags are false.
    /// </summary>
    public ValsaNia.Presentation.ConnectionManagement.ConnectionRecoveryViewModel? AmplifierRecovery=> _recovery?.Find(_devices.SelectedRoleId(AudioComponentType.Amplifier));
    public ValsaNia.Presentation.ConnectionManagement.ConnectionRecoveryViewModel? PlayerRecovery => _recovery?.Find(_devices.SelectedRoleId(AudioComponentType.MusicPlayer));
    public AudioRoleCard Amplifier => _state.Amplifier;
    public AudioRoleCard Player => _state.Player;
    private DeviceControls AmplifierControls => Amplifier.Controls ?? Unavailable;
    private DeviceControls PlayerControls => Player.Controls ?? Unavailable;
    public DeviceSelectorModel AmplifierSelector { get; }
    public DeviceSelectorModel PlayerSelector { get; }

    /// <summary>
    /// Selecting an id calls SelectRoleAsync for the role. The settings action opens that role
    /// card's settings. The power command is enabled only when nothing is busy, the role is
    /// connected, its controls expose Power and the selector reports HasPower. The role card is
    /// read again at each evaluation, not captured.
    /// </summary>
    private DeviceSelectorModel CreateSelector(AudioComponentType role, string placeholder) =>
        new(placeholder, id => _devices.SelectRoleAsync(role, id),
            new ValsaNia.Presentation.ActionCommand(() => OpenCardSettings(role == AudioComponentType.Amplifier ? Amplifier : Player)),
            Command(() => _devices.TogglePowerAsync(role), () => !Busy && !_license.Busy &&
                (role == AudioComponentType.Amplifier ? Amplifier : Player).IsConnected &&
                (role == AudioComponentType.Amplifier ? Amplifier : Player).Controls?.Power is not null &&
                (role == AudioComponentType.Amplifier ? AmplifierSelector : PlayerSelector).HasPower));

    private void RefreshSelectors()
    {
        var devices = _devices.GetSelectableDevices();
        UpdateSelector(AmplifierSelector, AudioComponentType.Amplifier, Amplifier, devices);
        UpdateSelector(PlayerSelector, AudioComponentType.MusicPlayer, Player, devices);
    }

    private void UpdateSelector(DeviceSelectorModel selector, AudioComponentType role, AudioRoleCard card,
        AudioComponentRegistration[] devices)
    {
        // Only registrations that list this role become choices, each marked selected when its id
        // matches the device on the role's card.
        var choices = devices.Where(device => device.ComponentTypes.Contains(role))
            .Select(device => SelectorItem(device, card.Device?.Id)).ToArray();
        // The active item is built with this role's card so its status uses this role's
        // connection, even when the same device sits on both cards.
        var active = card.Device is null ? null : SelectorItem(card.Device, card.Device.Id, card);
        // Power is offered only when there is an active device that still appears among the
        // choices, the card is connected and a Power control exists; the last argument tells
        // whether that power state is On.
        selector.Update(active, choices, Busy || _license.Busy,
            active is not null && choices.Any(choice => choice.IsSelected) && card.IsConnected && card.Controls?.Power is not null,
            card.Controls?.Power == ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl.PowerState.On);
    }

    private DeviceSelectorItem SelectorItem(AudioComponentRegistration device, string? selectedId,
        AudioRoleCard? card = null)
    {
        // Without an explicit card, the device is matched to the amplifier card first, then the
        // player card.
        card ??= Amplifier.Device?.Id == device.Id ? Amplifier :
            Player.Device?.Id == device.Id ? Player : null;
        // A device on neither card borrows the overall Connection only when it is the state's
        // SelectedId; otherwise the connection is null and the status falls to Disconnected.
        var connection = card?.Connection ?? (_state.SelectedId == device.Id ? Connection : null);
        // For example "Connected" with power in Standby gives Standby, "Unavailable — retrying"
        // gives Unavailable, and any other string or null gives Disconnected.
        var status = connection switch
        {
            "Connected" when card?.Controls?.Power == ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl.PowerState.Standby => DeviceSelectorStatus.Standby,
            "Connected" => DeviceSelectorStatus.Connected,
            "Connecting" => DeviceSelectorStatus.Connecting,
            "Unavailable" or "Unavailable — retrying" => DeviceSelectorStatus.Unavailable,
            _ => DeviceSelectorStatus.Disconnected
        };
        // Any type other than Amplifier is labelled "Music player"; a device registered for both
        // roles with a blank ecosystem label gets the note "Amplifier, Music player".
        var roles = string.Join(", ", device.ComponentTypes.Select(type => type == AudioComponentType.Amplifier ? "Amplifier" : "Music player"));
        var note = string.IsNullOrWhiteSpace(device.EcosystemLabel) ? roles : $"{device.EcosystemLabel} · {roles}";
        return new DeviceSelectorItem(device.Id, device.DisplayName, device.Icon?.Base64,
            note, status, device.Id == selectedId);
    }

    private void OpenCardSettings(AudioRoleCard card)
    {
        var device = card.Device;
        // Online music services show their own settings through the device service; the returned
        // task is not awaited.
        if (device?.IsOnlineMusicService == true)
        {
            _ = _devices.ShowComponentSettingsAsync(device.Id);
            return;
        }
        // Other devices open the favorite-devices page focused on the device only when it is
        // saved; otherwise the page opens without a device context.
        Navigation.Navigate(new NavigationLocation("favorite-devices",
            _devices.IsSaved(card.Device?.Id) ? card.Device?.Id : null));
    }

    private void OpenDeviceSettings(string deviceId) =>
        Navigation.Navigate(new NavigationLocation("favorite-devices", deviceId));

    public bool Busy => _state.Busy;
    public string Connection => _state.Connection;
    public string Details => _state.Details;
    /// <summary>
    /// Only the state's selected id can report Connected or Connecting; every other id, and any
    /// other connection text, maps to NotConnected.
    /// </summary>
    public AudioComponentStatus StatusFor(string id) => id != _state.SelectedId ? AudioComponentStatus.NotConnected :
        _state.Connection switch { "Connected" => AudioComponentStatus.Connected, "Connecting" => AudioComponentStatus.Connecting, _ => AudioComponentStatus.NotConnected };

    public string TrackTitle => string.IsNullOrWhiteSpace(Player.Snapshot?.Track) ? "No track information" : Player.Snapshot!.Track!;
    public string TrackArtist => Player.Snapshot?.Artist ?? "";

    /// <summary>
    /// The state is lower-cased before matching, so "Playing" and "play" both give "Playing"; a
    /// missing snapshot yields null and the connect hint.
    /// </summary>
    public string PlaybackStatus => Player.Snapshot?.PlaybackState.ToLowerInvariant() switch
    {
        "play" or "playing" or "stream" => "Playing",
        "paused" or "pause" => "Paused",
        "stop" or "stopped" => "Stopped",
        "connecting" or "buffering" => "Buffering…",
        null => "Connect a device in Settings to see what's playing.",
        _ => "Playback status unavailable"
    };

    public bool IsAudioControlOpen
    {
        get => Navigation.Current.Section == "audio";
        // Assigning false does nothing; leaving the audio page happens only through navigation.
        set { if (value) Navigation.Navigate(NavigationLocation.Audio); }
    }

    public bool IsSettingsOpen
    {
        // Settings counts as open for any location that is neither the audio section nor a feature
        // page.
        get => !IsAudioControlOpen && !Navigation.Current.IsFeature;
        // Navigates only when settings are not already open, so a true assignment while on another
        // settings tab keeps that tab instead of jumping to "general".
        set { if (value && !IsSettingsOpen) Navigation.Navigate(new NavigationLocation("general")); }
    }

    public string LicenseStatus => _license.Status;

    public ValsaNia.Presentation.ControlCards.InputCardItem? SelectedInput
    {
        get => InputCard.SelectedInput;
        set => InputCard.SelectedInput = value;
    }

    public ICommand OpenSettings { get; }
    public ActionCommand Back { get; }
    public ActionCommand Forward { get; }
    public ICommand VolumeDown { get; }
    public ICommand VolumeUp { get; }
    public ICommand Mute { get; }
    public ICommand PlayPause { get; }
    public ICommand Previous { get; }
    public ICommand Next { get; }
    public ICommand SelectInput { get; }

    private UiCommand Control(AudioControlAction action, Func<bool> canExecute) =>
        Command(() => _devices.ExecuteAsync(action), () => !Busy && !_license.Busy && canExecute());

    /// <summary>
    /// Registering in _commands is what lets Notify refresh this command after state changes.
    /// </summary>
    private UiCommand Command(Func<Task> action, Func<bool> canExecute)
    {
        var command = new UiCommand(action, canExecute);
        _commands.Add(command);
        return command;
    }

    /// <summary>
    /// Device events are queued onto the dispatcher and not awaited; Apply does the work there.
    /// </summary>
    private void OnDevicesChanged(DeviceBrowserState state) => _dispatcher.InvokeAsync(() => Apply(state));
    private void OnNavigated(NavigationLocation location)
    {
        Back.Refresh();
        Forward.Refresh();
        Notify();
    }
    /// <summary>
    /// A license change leaves _state as it is, but selector and command enablement read
    /// _license.Busy, so selectors, cards and bindings are refreshed.
    /// </summary>
    private void OnLicenseChanged() => _dispatcher.InvokeAsync(() =>
    {
        if (_disposed)
            return;
        RefreshSelectors();
        ControlCards?.Update(_state);
        Notify();
    });
    private void Apply(DeviceBrowserState state)
    {
        if (_disposed)
            return;
        // Compared before _state is replaced, so InputCard.Apply learns whether the amplifier
        // device is still the same one.
        var sameAmplifier = _state.Amplifier.Device?.Id == state.Amplifier.Device?.Id;
        _state = state;
        // The workspace and selectors are updated first, then the three fixed cards from the new
        // controls, and Notify runs last so bindings and commands read the fully updated state.
        ControlCards?.Update(state);
        RefreshSelectors();
        VolumeCard.Update(AmplifierControls.VolumeCard);
        InputCard.Apply(AmplifierControls.InputCard, sameAmplifier);
        PlaybackCard.Update(PlayerControls.PlaybackCard);
        Notify();
    }
    private void OnInputChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ValsaNia.Presentation.ControlCards.InputCardViewModel.SelectedInput))
            Notify();
    }
    private void Notify()
    {
        if (_disposed)
            return;
        // A null property name signals that every property may have changed, since nearly all of
        // them derive from _state.
        PropertyChanged?.Invoke(this, new(null));
        foreach (var command in _commands)
            command.Refresh();
    }

    public void Dispose()
    {
        // Repeated calls return here; the first call unhooks every handler attached in the
        // constructor and disposes the card workspace and Settings.
        if (_disposed)
            return;
        _disposed = true;
        ControlCards?.Dispose();
        if (_cardUtilities is not null)
            _cardUtilities.OpenSettingsRequested -= OpenDeviceSettings;
        if (_recovery is not null)
        {
            _recovery.Changed -= Notify;
            _recovery.OpenSettingsRequested -= OpenDeviceSettings;
        }
        _devices.Changed -= OnDevicesChanged;
        _license.Changed -= OnLicenseChanged;
        Navigation.Navigated -= OnNavigated;
        Settings?.Dispose();
        InputCard.PropertyChanged -= OnInputChanged;
    }
}

/// <summary>
/// Wraps an async action as an ICommand whose availability combines the supplied predicate with
/// whether a run is still in progress.
/// </summary>
internal sealed class UiCommand(Func<Task> execute, Func<bool> canExecute) : ICommand
{
    private bool _executing;
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// Returns false while a run is in progress, so a second click cannot start the action again
    /// before it finishes.
    /// </summary>
    public bool CanExecute(object? parameter) => !_executing && canExecute();
    public async void Execute(object? parameter)
    {
        // Checked again here because Execute can be invoked without a preceding CanExecute query.
        if (!CanExecute(parameter)) return;
        _executing = true;
        Refresh();
        // The finally block clears the running flag and refreshes even when the action throws, so
        // the command cannot stay disabled.
        try { await execute(); }
        finally { _executing = false; Refresh(); }
    }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
