using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Features.AudioComponents.Notifications;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Internal service for managing audio component controls dynamically on the card
/// </summary>
internal class AudioComponentControlCardService : IAudioComponentControlCardService
{
    private readonly INotificationService _notificationService;
    private readonly IControlCardControlsBuilder _controlCardControlsBuilder;
    private readonly Dictionary<string, List<AudioComponentCardControlEntry>> _audioComponentControls = [];
    
    public AudioComponentControlCardService(INotificationService notificationService, IControlCardControlsBuilder controlCardControlsBuilder)
    {
        _notificationService = notificationService;
        _controlCardControlsBuilder = controlCardControlsBuilder;
    }

    /// <summary>
    /// Adds a control to the specified audio component card
    /// </summary>
    /// <param name="entry">Control entry to add to the card of its component</param>
    public void AddControlToCard(AudioComponentCardControlEntry entry)
    {
        // Builds the component's default controls on first use, then appends this entry to the
        // cached list.
        GetControlsForComponentWithInitialPopulation(entry.Component, false, [entry]);

        _notificationService.Notify(new AudioControlCardControlsChangedNotification(
            componentId: entry.Component.Id,
            newEntries: [entry],
            removedControlKeys: Array.Empty<string>()));
    }

    /// <summary>
    /// Removes a control from the specified audio component card
    /// </summary>
    /// <param name="componentId">Id of the audio component to remove the control from</param>
    /// <param name="controlKey">Key of the control to remove from the card</param>
    public void RemoveControlFromCard(string componentId, string controlKey)
    {
        lock (_audioComponentControls)
        {
            // An unknown component id is ignored, but the removal is still announced.
            if (_audioComponentControls.TryGetValue(componentId, out var controls))
            {
                // Every entry with a matching key is removed, so duplicates all go at once.
                controls.RemoveAll(e => e.ControlKey == controlKey);
            }
        }

        _notificationService.Notify(new AudioControlCardControlsChangedNotification(
            componentId: componentId,
            newEntries: [],
            removedControlKeys: [controlKey]));
    }

    /// <summary>
    /// Retrieves all controls for the specified audio component card
    /// </summary>
    /// <param name="component">Audio component to retrieve controls for</param>
    /// <returns>All controls for the audio component</returns>
    public AudioComponentCardControlEntry[] GetControlsForComponent(
        IAudioComponent component,
        bool forceRecreate,
        AudioComponentType componentType)
    {
        // Only entries whose type matches the requested component type are returned. Entries of
        // other types stay cached.
        return GetControlsForComponentWithInitialPopulation(component, forceRecreate, [])
            .Where(e => e.ComponentType == componentType)
            .ToArray()
            .ToArray();
    }

    /// <summary>
    /// Returns a snapshot: a new dictionary with copied arrays, taken under the lock.
    /// </summary>
    public Dictionary<string, AudioComponentCardControlEntry[]> GetAllRegisteredControls()
    {
        lock (_audioComponentControls)
        {
            return _audioComponentControls.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.ToArray());
        }
    }

    /// <summary>
    /// The cache keeps one list per component id. It is built by the builder when the id is first
    /// seen or when a rebuild is forced. On a rebuild, any previously added entries are dropped.
    /// </summary>
    private AudioComponentCardControlEntry[] GetControlsForComponentWithInitialPopulation(
        IAudioComponent component, 
        bool forceCreation, 
        AudioComponentCardControlEntry[] appendEntries)
    {
        List<AudioComponentCardControlEntry>? controls = null;
        bool isFirstTime;

        lock (_audioComponentControls)
        {
            // The lock is released before building, so two first-time callers may both build. The
            // later assignment replaces the earlier list.
            isFirstTime = !_audioComponentControls.TryGetValue(component.Id, out controls) || forceCreation;
        }

        if (isFirstTime)
        {
            controls = new List<AudioComponentCardControlEntry>(_controlCardControlsBuilder.CreateControls(component));
            lock (_audioComponentControls)
            {
                // The cache stores a copy, so entries appended below do not appear in the array
                // returned to this caller.
                _audioComponentControls[component.Id] = controls.ToList();
            }
        }

        lock (_audioComponentControls)
        {
            // The entries are appended on every call, even a rebuild. An empty array leaves the
            // list unchanged.
            _audioComponentControls[component.Id].AddRange(appendEntries);
        }

        return controls?.ToArray() ?? [];
    }
}
