using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Presentation;
using ValsaNia.Presentation.Presets;
using Avalonia.Controls.Primitives;
using avaloniaControl = Avalonia.Controls.Control;

namespace ValsaNia.Desktop.Settings;

/// <summary>
/// IsDevice marks a parameter whose choices come from the connected device rather than a fixed
/// list.
/// </summary>
internal sealed record PresetParameterDefinition(string Key, string Label, string Default = "", bool IsDevice = false);
internal sealed record PresetEditorDefinition(string Id, string Name, string Description, PresetParameterDefinition[] Parameters, IProvidePresetActions<avaloniaControl>? PluginProvider = null, string[]? ComponentIds = null)
{
    public override string ToString() => Name;
}
internal sealed record PresetChoice(string Id, string Name)
{
    // Matched by Id, so a ComboBox keeps its selection when the list of choices is replaced.
    public bool Equals(PresetChoice? other) => other?.Id == Id;
    public override int GetHashCode() => Id.GetHashCode();
}
internal sealed class PresetParameterViewModel : ObservableModel
{
    private PresetParameterDefinition definition;
    private string text;
    private IReadOnlyList<PresetChoice> choices;
    private bool visible;
    public PresetParameterViewModel(PresetParameterDefinition definition, string value) { this.definition = definition; text = value; choices = []; visible = true; }
    public string Key => definition.Key;
    public string Label => definition.Label;
    public bool Visible { get => visible; set => Set(ref visible, value); }
    /// <summary>
    /// Falls back to free text, for example when a device read fails; the value is kept.
    /// </summary>
    public void UseText() { IsChoice = false; Changed(nameof(IsChoice)); }
    public bool IsDevice => definition.IsDevice;
    public bool IsChoice { get; private set; }
    public IReadOnlyList<PresetChoice> Choices => choices;
    /// <summary>
    /// Null is ignored, so Value is never null: a ComboBox writes null back while its choices are
    /// replaced or its row is built, and that would wipe the value and its dependent choice.
    /// </summary>
    public string Value { get => text; set { if (value is not null) Set(ref text, value); } }
    public void SetChoices(IEnumerable<PresetChoice> available)
    {
        var items = available.ToList();
        // A saved value the device no longer offers stays first in the list, so showing the
        // choices never drops it.
        if (!string.IsNullOrEmpty(Value) && items.All(item => item.Id != Value)) items.Insert(0, new(Value, "Saved selection (not currently available)"));
        // Choices are replaced as a whole rather than edited in place, so listeners receive one
        // change notification per property.
        choices = items; IsChoice = true; Changed(nameof(Choices)); Changed(nameof(IsChoice));
    }
}
