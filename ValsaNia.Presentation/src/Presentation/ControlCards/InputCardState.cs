using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Presentation.ControlCards;

/// <summary>
/// Represents one input shown in the shared input card.
/// </summary>
public sealed record InputCardItem(
    string Id,
    string Name)
{
    public override string ToString() =>
        Name;
}

/// <summary>
/// Represents shared input selection state.
/// </summary>
public sealed record InputCardState
{
    /// <summary>
    /// Creates input selector state.
    /// </summary>
    public static InputCardState Create(
        IEnumerable<InputCardItem> inputs,
        string? activeId,
        bool canControl,
        IReadOnlyList<string>? savedOrder = null,
        IReadOnlySet<string>? hiddenIds = null)
    {
        // Duplicate ids keep their first occurrence, which also keeps ToDictionary from throwing.
        var loaded = inputs.DistinctBy(item => item.Id).ToArray();
        var byId = loaded.ToDictionary(item => item.Id);
        var ordered = new List<InputCardItem>();
        foreach (var id in savedOrder ?? [])
        {
            // Remove both fetches the item and marks it used, so a saved id listed twice is added
            // once and unknown saved ids are skipped.
            if (byId.Remove(id, out var item))
            {
                ordered.Add(item);
            }
        }
        // Inputs absent from the saved order follow in their loaded order, e.g. saved [b], loaded
        // [a,b,c] gives [b,a,c].
        ordered.AddRange(loaded.Where(item => byId.ContainsKey(item.Id)));
        // Hidden inputs are dropped only after ordering, so hiding never changes the position of
        // others; a null set hides nothing.
        var visible = ordered.Where(item => hiddenIds?.Contains(item.Id) != true).ToArray();
        return new()
        {
            Inputs = Array.AsReadOnly(visible),
            ActiveId = activeId,
            ActiveName = loaded.FirstOrDefault(item => item.Id == activeId)?.Name ?? activeId ?? "Unknown",
            CanSelect = canControl && visible.Length > 0
        };
    }

    /// <summary>
    /// Gets the available inputs.
    /// </summary>
    public IReadOnlyList<InputCardItem> Inputs
    {
        get;
        private init
        {
            field = value;
        }
    } = [];

    /// <summary>
    /// Gets the selected input ID.
    /// </summary>
    public string? ActiveId
    {
        get;
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Gets the selected input display name.
    /// </summary>
    public string ActiveName
    {
        get;
        private init
        {
            field = value;
        }
    } = "Unknown";

    /// <summary>
    /// Gets whether input selection is available.
    /// </summary>
    public bool CanSelect
    {
        get;
        private init
        {
            field = value;
        }
    }
}
