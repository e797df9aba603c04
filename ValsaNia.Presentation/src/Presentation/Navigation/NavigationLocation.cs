using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace ValsaNia.Presentation.Navigation;

/// <summary>
/// Immutable value naming a place the user can navigate to.
/// </summary>
/// <param name="Section">The destination kind, such as "audio" or a
///   "feature:" prefixed feature id.</param>
/// <param name="ContextId">Which entity the destination is about, or null when
///   the destination has no entity behind it.</param>
public sealed record NavigationLocation(
    string Section,
    string? ContextId = null)
{
    const string FeaturePrefix = "feature:";

    /// <summary>The audio home destination.</summary>
    public static NavigationLocation Audio { get; } = new("audio");

    /// <summary>
    /// True when the destination is a single feature.
    /// </summary>
    public bool IsFeature => Section.StartsWith(FeaturePrefix, StringComparison.Ordinal);

    /// <summary>The feature id, or null when this is not a feature destination.</summary>
    public string? FeatureId => IsFeature
        ? Section[FeaturePrefix.Length..]
        : null;

    /// <summary>
    /// FeatureId reverses this: Feature("x").FeatureId is "x".
    /// </summary>
    public static NavigationLocation Feature(string id) =>
        new(FeaturePrefix + id);
}

/// <summary>
/// Back/forward journal of visited destinations. Listeners react to
/// <see cref="Navigated"/> and can read <see cref="IsReversed"/> to tell
/// whether the user went back.
/// </summary>
public sealed class NavigationJournal : INotifyPropertyChanged
{
    /// <summary>
    /// History always holds at least one entry and starts on the audio home, so Current never
    /// fails.
    /// </summary>
    readonly List<NavigationLocation> entries = [NavigationLocation.Audio];
    int index;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised with the location that is now current.</summary>
    public event Action<NavigationLocation>? Navigated;

    /// <summary>The destination the user is on.</summary>
    public NavigationLocation Current => entries[index];

    public bool CanGoBack => index > 0;

    public bool CanGoForward => index + 1 < entries.Count;

    /// <summary>True while the current location was reached with Back.</summary>
    public bool IsReversed { get; private set; }

    /// <summary>
    /// Opens <paramref name="location"/>, dropping any forward history past the
    /// current point. Navigating to where the user already is does nothing.
    /// </summary>
    public void Navigate(NavigationLocation location)
    {
        // Record equality compares Section and ContextId, so a repeat of the same place adds no
        // entry and keeps forward history.
        if (location == Current)
        {
            return;
        }
        // Removes everything after the current point; a new visit after going back discards the
        // forward branch.
        entries.RemoveRange(index + 1, entries.Count - index - 1);
        entries.Add(location);
        // Caps history at 100 entries by dropping the oldest; index is reset below, so the drop
        // cannot leave it pointing past the end.
        const int limit = 100;
        if (entries.Count > limit)
        {
            entries.RemoveAt(0);
        }
        index = entries.Count - 1;
        IsReversed = false;
        Notify();
    }

    /// <summary>Steps back one destination when there is one, otherwise nothing.</summary>
    public void Back()
    {
        if (CanGoBack)
        {
            index--;
            IsReversed = true;
            Notify();
        }
    }

    /// <summary>Steps forward one destination when there is one, otherwise nothing.</summary>
    public void Forward()
    {
        if (CanGoForward)
        {
            index++;
            IsReversed = false;
            Notify();
        }
    }

    /// <summary>
    /// Replaces every history entry about the given context with the section's
    /// destination without context, merging adjacent duplicates, so back/forward
    /// cannot return to a context that no longer exists.
    /// </summary>
    public void RemoveContext(string section, string contextId)
    {
        var cleared = new List<NavigationLocation>();
        var newIndex = 0;
        for (var entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            var location = entries[entryIndex];
            // Only entries matching both section and context are rewritten; entries with other
            // contexts stay.
            if (location.Section == section && location.ContextId == contextId)
            {
                location = new NavigationLocation(section);
            }
            // Merging adjacent equals keeps Back from stepping onto the same place twice after
            // rewriting.
            if (cleared.Count == 0 || cleared[^1] != location)
            {
                cleared.Add(location);
            }
            // The current entry maps to wherever it landed after merging, so the user stays on the
            // same or replacement place.
            if (entryIndex == index)
            {
                newIndex = cleared.Count - 1;
            }
        }
        entries.Clear();
        entries.AddRange(cleared);
        index = newIndex;
        // Notifies even when nothing matched, so listeners see Navigated again with the same
        // Current.
        Notify();
    }

    void Notify()
    {
        // A null property name signals that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        // Fires after index is updated, so listeners read the new Current and IsReversed.
        Navigated?.Invoke(Current);
    }
}

/// <summary>One link in a breadcrumb path.</summary>
/// <param name="Title">The text shown for the link.</param>
/// <param name="Navigate">Goes to this step, or null.</param>
/// <param name="IsCurrent">True for the step the path ends at.</param>
public sealed record NavigationCrumb(
    string Title,
    ICommand? Navigate,
    bool IsCurrent);
