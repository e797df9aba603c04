/*
 * Merges several components' independent option lists into one list of choices keyed by display
 * name. Build normalizes each entry's name, skips blank names and repeats within a component, and
 * groups entries from different components under a case-insensitive key, recording each
 * component's own entry. Each choice knows how many of all the supplied components offer it, which
 * CoverageText turns into a label. Choices come back sorted by display name for the current
 * culture.
 */
namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent;

/// <summary>
/// A single option shared by zero, one, or many components. <typeparamref name="TEntry"/> is that
/// component's own entry (browse item, playlist, preset...) for the exact same-named option.
/// </summary>
public sealed class MatchedSelectionChoice<TEntry>
{
  internal MatchedSelectionChoice(
    string key,
    string displayName,
    int componentCount,
    IReadOnlyDictionary<string, TEntry> entriesByComponentId)
  {
    Key = key;
    DisplayName = displayName;
    ComponentCount = componentCount;
    EntriesByComponentId = entriesByComponentId;
  }

  public string Key { get; }

  public string DisplayName { get; }

  public int MatchCount => EntriesByComponentId.Count;

  public int ComponentCount { get; }

  /// <summary>
  /// Example: 2 matches among 3 components gives "2 of 3 devices"; 1 of 1 gives "All 1 device",
  /// with no plural s.
  /// </summary>
  public string CoverageText => MatchCount == ComponentCount
    ? $"All {ComponentCount} device{(ComponentCount == 1 ? string.Empty : "s")}"
    : $"{MatchCount} of {ComponentCount} devices";

  internal IReadOnlyDictionary<string, TEntry> EntriesByComponentId { get; }
}

/// <summary>
/// Builds same-named selection choices from independent per-component lists. Identity is based on
/// the normalized display name.
/// </summary>
internal static class MatchedSelectionChoiceBuilder
{
  internal static IReadOnlyList<MatchedSelectionChoice<TEntry>> Build<TEntry>(
    IReadOnlyList<(string ComponentId, IReadOnlyCollection<TEntry> Entries)> componentEntries,
    Func<TEntry, string?> getName)
  {
    // Case-insensitive key, so "Jazz" and "jazz" from different components become one choice,
    // named after whichever component listed it first.
    var choices = new Dictionary<string, ChoiceAccumulator<TEntry>>(StringComparer.OrdinalIgnoreCase);

    foreach (var (componentId, entries) in componentEntries)
    {
      var seenThisComponent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var entry in entries)
      {
        var displayName = NormalizeDisplayName(getName(entry));
        if (displayName.Length == 0)
        {
          continue;
        }

        var key = displayName;
        // Within one component only the first entry per normalized name counts; later duplicates
        // are ignored rather than overwriting it.
        if (!seenThisComponent.Add(key))
        {
          continue;
        }

        if (!choices.TryGetValue(key, out var accumulator))
        {
          accumulator = new ChoiceAccumulator<TEntry>(displayName);
          choices.Add(key, accumulator);
        }

        accumulator.EntriesByComponentId[componentId] = entry;
      }
    }

    // Every choice gets the full component count, including components that contributed nothing,
    // so MatchCount below it means partial coverage.
    return choices
      .Select(pair => new MatchedSelectionChoice<TEntry>(
        pair.Key,
        pair.Value.DisplayName,
        componentEntries.Count,
        pair.Value.EntriesByComponentId))
      .OrderBy(choice => choice.DisplayName, StringComparer.CurrentCultureIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// Trims and collapses any run of whitespace to one space, e.g. "  Rock \t Hits " becomes "Rock
  /// Hits"; null or all-whitespace gives an empty string, which Build skips.
  /// </summary>
  internal static string NormalizeDisplayName(string? name) => string.IsNullOrWhiteSpace(name)
    ? string.Empty
    : string.Join(" ", name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

  private sealed class ChoiceAccumulator<TEntry>
  {
    public ChoiceAccumulator(string displayName)
    {
      DisplayName = displayName;
      EntriesByComponentId = new Dictionary<string, TEntry>(StringComparer.Ordinal);
    }

    internal string DisplayName { get; }

    internal Dictionary<string, TEntry> EntriesByComponentId { get; }
  }
}
