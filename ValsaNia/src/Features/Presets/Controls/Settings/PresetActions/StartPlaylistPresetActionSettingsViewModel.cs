using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.AudioComponents.PlaylistSelector;
using ValsaNia.Controls.General.ItemSelector;
using ValsaNia.Controls.Presets;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>
/// View model of
/// <see cref="StartPlaylistPresetActionSettingsControl"/>. Resolves the
/// configured audio component (for display), offers a playlist selector built
/// on top of the component's <see cref="IBrowseCapability"/> and keeps the
/// action's settings parameters in sync with the selections.
/// </summary>
internal class StartPlaylistPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    /// <summary>
    /// Parameter holding the ID of the audio component to play the playlist on.
    /// </summary>
    private const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Parameter holding the source-relative ID of the playlist.
    /// </summary>
    private const string PlaylistIdParameterName = "PlaylistId";

    /// <summary>
    /// Parameter holding the display name of the playlist.
    /// </summary>
    private const string PlaylistNameParameterName = "PlaylistName";

    private CompactAudioComponentItem? _audioComponent;
    private PlaylistSelectorViewModel? _playlistSelector;
    private bool _noCapabilityAvailable;

    public StartPlaylistPresetActionSettingsViewModel(
        IPresetAction presetAction,
        PresetActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(presetAction, settings)
    {
        // Each step reads the component ID from the settings on its own. The selector can still be
        // built when the registry lookup fails or throws.
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        InitializePlaylistSelector(audioComponentManager, capabilitiesProvider);
    }

    /// <summary>
    /// The audio component the action is configured for (null if the registry
    /// cannot resolve it).
    /// </summary>
    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    /// <summary>
    /// The playlist selector, populated once the component is active with the
    /// <see cref="IBrowseCapability"/> providing the playlists.
    /// </summary>
    public PlaylistSelectorViewModel? PlaylistSelector
    {
        get => _playlistSelector;
        private set => SetField(ref _playlistSelector, value);
    }

    /// <summary>
    /// Whether the component (if active) offers no <see cref="IBrowseCapability"/>,
    /// so that no playlist can be selected.
    /// </summary>
    public bool NoCapabilityAvailable
    {
        get => _noCapabilityAvailable;
        private set => SetField(ref _noCapabilityAvailable, value);
    }

    /// <summary>
    /// Resolves the configured audio component for display. A component that
    /// is unknown to the registry is treated as absent.
    /// </summary>
    private void LoadAudioComponent(
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        // Without a stored component ID, AudioComponent stays null.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);

            // A component the registry does not know is shown as absent, not as an error.
            if (registration is null)
            {
                return;
            }

            var item = new CompactAudioComponentItem(registration);
            // The item keeps its initial status unless the component is currently active. Only
            // then is its live status copied over.
            var activeComponent = audioComponentManager
                .ActiveComponents
                .FirstOrDefault(c => c.Id == registration.Id);

            if (activeComponent is not null)
            {
                item.UpdateStatus(activeComponent.Status);
            }

            // AudioComponent is set only after the item is fully built, so bindings never see a
            // half-updated status.
            AudioComponent = item;
        }
        catch
        {
            // A component that cannot be resolved stays absent.
        }
    }

    /// <summary>
    /// Builds the playlist selector on top of the active component's
    /// <see cref="IBrowseCapability"/>. If the component is not (yet) active,
    /// the capability cannot be resolved, or the component offers no browsing
    /// capability, <see cref="NoCapabilityAvailable"/> is set instead.
    /// </summary>
    private void InitializePlaylistSelector(
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        // Every early exit below sets NoCapabilityAvailable, and PlaylistSelector stays null.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            NoCapabilityAvailable = true;
            return;
        }

        var activeComponent = audioComponentManager
            .ActiveComponents
            .FirstOrDefault(c => c.Id == componentId);

        // A component that is active but in any status other than Connected is treated like a
        // missing one.
        if (activeComponent is null || activeComponent.Status != AudioComponentStatus.Connected)
        {
            NoCapabilityAvailable = true;
            return;
        }

        var browseCapability = capabilitiesProvider
            .GetCapabilitiesFor(activeComponent)
            .FindCapability<IBrowseCapability>();

        // A connected component without IBrowseCapability cannot list playlists.
        if (browseCapability is null)
        {
            NoCapabilityAvailable = true;
            return;
        }

        // The return value is ignored. A missing playlist ID is passed to the selector as the
        // default value, so no stored selection is restored.
        Settings.Parameters.TryGetValue(PlaylistIdParameterName, out var playlistId);

        var playlistSelector = new PlaylistSelectorViewModel(browseCapability, playlistId);
        // Changes made in the selector reach the settings parameters only through this handler.
        playlistSelector.SelectionChanged += OnPlaylistSelectionChanged;

        PlaylistSelector = playlistSelector;
    }

    /// <summary>
    /// Synchronizes the settings parameters with the playlist selection. A
    /// cleared selection removes both the ID and the display name.
    /// </summary>
    private void OnPlaylistSelectionChanged(object? sender, SelectorItem? item)
    {
        // The ID and the display name are always written or removed together, so a stored ID never
        // keeps a stale name.
        if (item is not null)
        {
            Settings.Parameters[PlaylistIdParameterName] = item.Id;
            Settings.Parameters[PlaylistNameParameterName] = item.DisplayName;
        }
        else
        {
            Settings.Parameters.Remove(PlaylistIdParameterName);
            Settings.Parameters.Remove(PlaylistNameParameterName);
        }

        // Raised once, after both parameters are updated, so listeners never see only one of them
        // changed.
        RaiseSettingsChanged();
    }
}
