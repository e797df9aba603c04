/*
 * Defines the fixed control card kinds with their keys, titles and default weights, the per-card
 * state shared with the collection, and the rank used to order cards.
 */
namespace ValsaNia.Presentation.ControlCards;

public sealed record ControlCardDefinition(string Key, string Title, int DefaultOrder)
{
    public string SectionTitle => Title.ToUpperInvariant();
}

public sealed class ControlCardSection<TView>(Contracts.Features.AudioComponents.ControlCards.AudioComponentCardControlEntry<TView> entry,
    Contracts.Features.AudioComponents.ControlCards.IControlCardControlViewModel? model, TView view) where TView : class
{
    public Contracts.Features.AudioComponents.ControlCards.AudioComponentCardControlEntry<TView> Entry { get; } = entry;
    public Contracts.Features.AudioComponents.ControlCards.IControlCardControlViewModel? Model { get; } = model;
    public TView View { get; } = view;
    public bool IsReady { get; internal set; }
    internal bool Removed { get; set; }
    /// <summary>
    /// Set when initialization ends, whether it succeeded or failed, and awaited before detaching.
    /// </summary>
    internal TaskCompletionSource Initialized { get; } = new();
    internal Task Initialization => Initialized.Task;
}

public static class ControlCardDefinitions
{
    public static ControlCardDefinition Volume { get; } = new("AmplifierVolume", "Volume", 100);
    public static ControlCardDefinition Input { get; } = new("InputSource", "Input source", 200);
    public static ControlCardDefinition NowPlaying { get; } = new("NowPlaying", "Now playing", 300);
    public static ControlCardDefinition Playback { get; } = new("MediaControls", "Playback", 400);

    public static int GetOrderRank(string key, int weight, IReadOnlyList<string> savedOrder)
    {
        for (var i = 0; i < savedOrder.Count; i++) if (savedOrder[i] == key) return i;
        // A saved key ranks by its position; any other key ranks after all saved ones by weight.
        // With saved order NowPlaying, MediaControls, the key MediaControls ranks 1 and
        // AmplifierVolume with weight 100 ranks 102.
        return savedOrder.Count + weight;
    }
}
