using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Presentation.Settings;

/// <summary>
/// Holds the registered settings sections in display order.
/// </summary>
public sealed class SettingsSectionRegistry
{
    readonly List<SettingsSection> sections = [];

    /// <summary>
    /// Gets primary sections before secondary ones, each group ordered by <see cref="SettingsSection.Order"/>.
    /// </summary>
    public IReadOnlyList<SettingsSection> Sections { get; private set; } = [];

    /// <summary>
    /// Gets primary and secondary sections with separators, ordered for display.
    /// </summary>
    public IReadOnlyList<SettingsNavigationItem> NavigationItems { get; private set; } = [];

    public void Register(SettingsSection section)
    {
        // Ids must be unique; a second registration with the same id throws instead of replacing
        // the first.
        if (Find(section.Id) is not null)
        {
            throw new InvalidOperationException($"Settings section '{section.Id}' is already registered.");
        }

        sections.Add(section);
        Refresh();
    }

    public SettingsSection? Find(string id) =>
        sections.Find(section => section.Id == id);

    public void Unregister(string id)
    {
        // Only rebuilds the display lists when something was removed, so an unknown id is a no-op.
        if (sections.RemoveAll(section => section.Id == id) > 0)
        {
            Refresh();
        }
    }

    void Refresh()
    {
        // false sorts before true, so primary sections come first. For example orders 2, -1, 0, -5
        // give 0, 2, -5, -1.
        Sections = [.. sections.OrderBy(item => item.IsSecondary).ThenBy(item => item.Order)];
        var items = new List<SettingsNavigationItem>();
        SettingsSection? previous = null;
        foreach (var section in Sections)
        {
            // At most one separator is added, at the first primary-to-secondary switch; with only
            // one group there is none.
            if (section.IsSecondary && previous is not null && !previous.IsSecondary)
            {
                items.Add(new SettingsSectionSeparator());
            }
            items.Add(section);
            previous = section;
        }
        NavigationItems = items;
    }
}
