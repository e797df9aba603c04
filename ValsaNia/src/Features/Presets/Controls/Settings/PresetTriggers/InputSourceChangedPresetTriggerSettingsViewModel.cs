/*
 * Lets the user choose which input source of a saved audio component the trigger refers to, and
 * stores that choice in the trigger's settings parameters. The constructor reads the stored
 * component id, builds a display item for it from the registry with live status when the component
 * is active, and then starts loading input sources without awaiting them. Sources are only
 * requested when the component is active, connected and offers an input selection capability;
 * otherwise NoInputSourcesAvailable is set. After the list is filled, the saved InputSourceId is
 * selected again without being written back. Later selections by the user write or remove the
 * parameter and raise the settings-changed notification.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets.Controls.Settings.PresetActions;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

internal class InputSourceChangedPresetTriggerSettingsViewModel : PresetTriggerSettingsViewModel
{
    /// <summary>
    /// Keys in Settings.Parameters: the component id is only read here, while the input source id
    /// is both read and written.
    /// </summary>
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string InputSourceIdParameterName = "InputSourceId";
    
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private CompactAudioComponentItem? _audioComponent;
    private InputSourceItem? _selectedInputSource;
    private bool _isLoadingInputSources;
    private bool _noInputSourcesAvailable;

    /// <summary>
    /// Cleared before each fill, so it only ever holds the result of the latest query.
    /// </summary>
    public ObservableCollection<InputSourceItem> InputSources { get; } = new();

    public InputSourceChangedPresetTriggerSettingsViewModel(
        IPresetTrigger presetTrigger,
        PresetTriggerSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(presetTrigger, settings)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;
        
        // Runs synchronously, so AudioComponent is already set, or left null, before the source
        // loading starts.
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        // Not awaited: the constructor returns once loading reaches its first incomplete await,
        // and the bound flags report progress after that.
        _ = LoadInputSourcesAsync();
    }

    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    public InputSourceItem? SelectedInputSource
    {
        get => _selectedInputSource;
        set
        {
            // SetField returns false for an equal value, so choosing the current item again
            // neither saves nor raises settings changed.
            if (SetField(ref _selectedInputSource, value))
            {
                SaveSettings();
            }
        }
    }

    public bool IsLoadingInputSources
    {
        get => _isLoadingInputSources;
        private set => SetField(ref _isLoadingInputSources, value);
    }

    public bool NoInputSourcesAvailable
    {
        get => _noInputSourcesAvailable;
        private set => SetField(ref _noInputSourcesAvailable, value);
    }

    private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
    {
        // Without a stored component id, AudioComponent stays null.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            if (registration is null)
            {
                // An id with no matching registration also leaves AudioComponent null.
                return;
            }

            var compactItem = new CompactAudioComponentItem(registration);

            // Get current status from audio component
            var audioComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
            // A component that is registered but not active keeps whatever status the new
            // CompactAudioComponentItem starts with.
            if (audioComponent is not null)
            {
                compactItem.UpdateStatus(audioComponent.Status);
            }

            AudioComponent = compactItem;
        }
        catch
        {
            // Component not found or error loading
        }
    }

    private async Task LoadInputSourcesAsync()
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        var audioComponent = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
        // No query is made for an inactive or disconnected component, and InputSources is left
        // untouched.
        if (audioComponent is null || audioComponent.Status != AudioComponentStatus.Connected)
        {
            NoInputSourcesAvailable = true;
            return;
        }

        var inputSelection = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IInputSelectionCapability>();
        if (inputSelection is null)
        {
            NoInputSourcesAvailable = true;
            return;
        }

        // The loading flags are set only once a query will really be made.
        IsLoadingInputSources = true;
        NoInputSourcesAvailable = false;

        try
        {
            // If this throws, the finally block still clears IsLoadingInputSources.
            var sources = await inputSelection.GetInputSources();
            
            // Clearing after the await means the old entries stay visible while the query runs.
            InputSources.Clear();
            foreach (var source in sources)
            {
                InputSources.Add(new InputSourceItem(source));
            }

            // Set NoInputSourcesAvailable AFTER populating
            NoInputSourcesAvailable = InputSources.Count == 0;

            // Restore saved selection
            RestoreSelection();
        }
        finally
        {
            IsLoadingInputSources = false;
        }
    }

    private void RestoreSelection()
    {
        // With no saved id the selection stays as it is. If the saved id matches none of the
        // sources, FirstOrDefault gives null: the UI shows no selection, but the parameter is kept
        // because SaveSettings is not called.
        if (Settings.Parameters.TryGetValue(InputSourceIdParameterName, out var savedId))
        {
            // Set backing field directly to avoid saving back to settings
            _selectedInputSource = InputSources.FirstOrDefault(s => s.Id == savedId);
            // Notify UI that the selection has changed
            OnPropertyChanged(nameof(SelectedInputSource));
        }
    }

    private void SaveSettings()
    {
        // A null selection removes the key, so a trigger with nothing chosen carries no
        // InputSourceId parameter.
        if (_selectedInputSource is not null)
        {
            Settings.Parameters[InputSourceIdParameterName] = _selectedInputSource.Id;
        }
        else
        {
            Settings.Parameters.Remove(InputSourceIdParameterName);
        }
        
        // Raised after both writing and removing the parameter.
        RaiseSettingsChanged();
    }
}
