/*
 * Lets the user pick one audio component of a given type for a scene action and stores the choice
 * in the action's settings. The constructor first fills AudioComponents from every registration of
 * that type, copying live status from components the manager reports as active. It then restores
 * the previously saved id as the selection. Setting SelectedAudioComponent writes the id into the
 * settings parameters, or removes it on null, and raises the settings-changed notification.
 * Restoring writes the field directly, so loading does not count as an edit.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

internal class SelectAudioComponentSceneActionSettingsViewModel : SceneActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IAudioComponentManager _audioComponentManager;
    /// <summary>
    /// Restricts both the registrations listed and the label shown.
    /// </summary>
    private readonly AudioComponentType _audioComponentType;
    private CompactAudioComponentItem? _selectedAudioComponent;

    public ObservableCollection<CompactAudioComponentItem> AudioComponents { get; } = new();
    public string Label { get; }

    public CompactAudioComponentItem? SelectedAudioComponent
    {
        get => _selectedAudioComponent;
        set
        {
            // Saves only when SetField reports that the value was updated.
            if (SetField(ref _selectedAudioComponent, value))
            {
                SaveSelection();
            }
        }
    }

    public SelectAudioComponentSceneActionSettingsViewModel(
        ISceneAction sceneAction,
        SceneActionSettings settings,
        AudioComponentType audioComponentType,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
        : base(sceneAction, settings)
    {
        _audioComponentRegistry = audioComponentRegistry;
        _audioComponentManager = audioComponentManager;
        _audioComponentType = audioComponentType;

        // Every type other than MusicPlayer is labelled "Amplifier".
        Label = audioComponentType == AudioComponentType.MusicPlayer
            ? "Music Player"
            : "Amplifier";

        // RestoreSelection searches AudioComponents for the saved id, so the list must be loaded
        // before it runs.
        LoadAudioComponents();
        RestoreSelection();
    }

    private void LoadAudioComponents()
    {
        // Only registrations of the one requested type are fetched.
        var registrations = _audioComponentRegistry.GetAllRegistrations([_audioComponentType]);
        var activeComponents = _audioComponentManager.ActiveComponents;

        foreach (var registration in registrations)
        {
            var item = new CompactAudioComponentItem(registration);

            // Restore current status if the component is active
            var activeComponent = activeComponents.FirstOrDefault(c => c.Id == registration.Id);
            if (activeComponent is not null)
            {
                item.UpdateStatus(activeComponent.Status);
            }

            AudioComponents.Add(item);
        }
    }

    private void RestoreSelection()
    {
        if (Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var savedId))
        {
            // If the saved id matches no loaded item, the selection becomes null while the stored
            // id stays in the settings, because the setter and SaveSelection are bypassed.
            _selectedAudioComponent = AudioComponents.FirstOrDefault(a => a.Id == savedId);
            // Raised by hand because the backing field was assigned directly.
            OnPropertyChanged(nameof(SelectedAudioComponent));
        }
    }

    private void SaveSelection()
    {
        if (_selectedAudioComponent is not null)
        {
            // Overwrites any earlier id under the same key.
            Settings.Parameters[AudioComponentIdParameterName] = _selectedAudioComponent.Id;
        }
        else
        {
            // A cleared selection deletes the key rather than storing an empty value.
            Settings.Parameters.Remove(AudioComponentIdParameterName);
        }

        // Raised after both assignment and removal, so listeners see every change.
        RaiseSettingsChanged();
    }
}
