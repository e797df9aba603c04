using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Desktop.Settings;

internal sealed class PresetStepViewModel : SettingsViewModel
{
    private readonly PresetEditorDefinition definition;
    /// <summary>
    /// Stays null until SetPluginEditor supplies settings; while null, ReadParameters starts from
    /// an empty map.
    /// </summary>
    private PresetActionSettings? pluginSettings;

    public PresetStepViewModel(string id, PresetEditorDefinition definition, IReadOnlyDictionary<string, string>? parameters = null)
    {
        Id = id;
        this.definition = definition;
        // Each definition parameter takes the supplied value for its key, or the definition
        // default when the key is missing or the map is null; supplied keys the definition doesn't
        // list are dropped.
        Parameters = new ObservableCollection<PresetParameterViewModel>(definition.Parameters.Select(parameter => new PresetParameterViewModel(parameter, parameters?.GetValueOrDefault(parameter.Key) ?? parameter.Default)));
    }

    public string Id { get; }

    public string Title => definition.Name;

    public string Description => definition.Description;

    public string Type => definition.Id;

    public string[] ComponentIds => definition.ComponentIds;

    public ObservableCollection<PresetParameterViewModel> Parameters { get; }

    public Avalonia.Controls.Control? PluginEditor { get; private set; }

    public void SetPluginEditor(Avalonia.Controls.Control? editor, PresetActionSettings? settings)
    {
        PluginEditor = editor;
        pluginSettings = settings;
        // Only the editor change is announced here; the stored settings are read later, by
        // ReadParameters.
        Changed(nameof(PluginEditor));
    }

    public System.Windows.Input.ICommand? ReadChoices { get; private set; }

    public bool CanReadChoices => ReadChoices is not null;

    /// <summary>
    /// Once set, CanReadChoices reports true.
    /// </summary>
    public void SetChoiceReader(Func<Task> read) => ReadChoices = Command(read, null);

    public Dictionary<string, string> ReadParameters()
    {
        // Copies the plugin's values so the writes below leave the settings object unchanged.
        var parameters = pluginSettings is null ? [] : new Dictionary<string, string>(pluginSettings.Parameters);
        // Visible parameters overwrite plugin values for the same key: plugin {a:1, b:2} with
        // visible a=5 gives {a:5, b:2}; hidden parameters add nothing.
        foreach (var parameter in Parameters.Where(item => item.Visible))
        {
            parameters[parameter.Key] = parameter.Value;
        }

        return parameters;
    }
}
