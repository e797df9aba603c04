/*
 * Lets the user pick an input source on the audio component a scene action is bound to and saves
 * that choice in the action's settings. The constructor loads the bound component for display and
 * then starts an asynchronous query of input sources through the component's input-selection
 * capability. The query runs only when the stored component id belongs to an active, connected
 * component that exposes the capability; otherwise NoInputSourcesAvailable is set. Once the
 * sources arrive, the saved input source id is restored as the selection. Later selection changes
 * write that id back into the settings parameters.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

internal class SelectInputSourceSceneActionSettingsViewModel : SceneActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string InputSourceIdParameterName = "InputSourceId";

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    private CompactAudioComponentItem? _audioComponent;
    private InputSourceItem? _selectedInputSource;
    /// <summary>
    /// Stays true only while GetInputSources is being awaited.
    /// </summary>
    private bool _isLoadingInputSources;
    private bool _noInputSourcesAvailable;

    public ObservableCollection<InputSourceItem> InputSources { get; } = new();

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

    public SelectInputSourceSceneActionSettingsViewModel(
        ISceneAction sceneAction,
        SceneActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(sceneAction, settings)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;

        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        // The returned task is not awaited, so the constructor returns while the query may still
        // be pending; the list, the selection and the flags are filled in later.
        LoadInputSourcesAsync();
    }

    private void LoadAudioComponent(
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        // With no stored id nothing is loaded and AudioComponent keeps its null default; any
        // exception during lookup is swallowed below.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
            return;

        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            var item = new CompactAudioComponentItem(registration);

            // Restore current status if the component is active
            var activeComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
            if (activeComponent is not null)
            {
                item.UpdateStatus(activeComponent.Status);
            }

            AudioComponent = item;
        }
        catch
        {
            // Component could not be loaded — leave as placeholder
        }
    }

    private async Task LoadInputSourcesAsync()
    {
        // With no stored id nothing is queried, and both IsLoadingInputSources and
        // NoInputSourcesAvailable stay false.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
            return;

        // Matches the active component by the stored id directly, without going through the
        // registry as LoadAudioComponent does.
        var activeComponent = _audioComponentManager.ActiveComponents
            .FirstOrDefault(c => c.Id == componentId);

        // Sources are queried only from a component that is in the active list and whose status is
        // Connected.
        if (activeComponent is null || activeComponent.Status != AudioComponentStatus.Connected)
        {
            NoInputSourcesAvailable = true;
            return;
        }

        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(activeComponent);
        var inputCap = capabilities.FindCapability<IInputSelectionCapability>();

        // A connected component without IInputSelectionCapability has no sources to offer.
        if (inputCap is null)
        {
            NoInputSourcesAvailable = true;
            return;
        }

        // Set before the await so the view can show progress; the finally block clears the flag
        // even when GetInputSources throws.
        IsLoadingInputSources = true;
        NoInputSourcesAvailable = false;

        try
        {
            var sources = await inputCap.GetInputSources();

            // Cleared before refilling, so the collection holds only this query's result.
            InputSources.Clear();
            foreach (var source in sources)
            {
                InputSources.Add(new InputSourceItem(source));
            }

            // Example: a query returning zero sources leaves the list empty and sets the flag to
            // true; three sources set it to false.
            NoInputSourcesAvailable = InputSources.Count == 0;
            // Runs only after the list is filled, since it searches InputSources for the saved id.
            RestoreSelection();
        }
        finally
        {
            IsLoadingInputSources = false;
        }
    }

    private void RestoreSelection()
    {
        if (Settings.Parameters.TryGetValue(InputSourceIdParameterName, out var savedId))
        {
            // An id with no match gives a null selection but leaves the stored id in the settings,
            // because SaveSettings is bypassed.
            _selectedInputSource = InputSources.FirstOrDefault(s => s.Id == savedId);
            OnPropertyChanged(nameof(SelectedInputSource));
        }
    }

    private void SaveSettings()
    {
        if (_selectedInputSource is not null)
        {
            Settings.Parameters[InputSourceIdParameterName] = _selectedInputSource.Id;
        }
        else
        {
            // A cleared selection deletes the key; the component id key is left as it is.
            Settings.Parameters.Remove(InputSourceIdParameterName);
        }

        RaiseSettingsChanged();
    }
}

/// <summary>
/// Copies an AmpSource's id and name for display in the list; DisplayName returns the same text as
/// Name.
/// </summary>
internal class InputSourceItem
{
    public InputSourceItem(AmpSource source)
    {
        Id = source.Id;
        Name = source.Name;
    }

    public string Id { get; }
    public string Name { get; }
    public string DisplayName => Name;
}
