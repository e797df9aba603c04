/*
 * Keeps the control cards for one audio component role as two parallel lists, sections and their
 * views, at matching indexes and ordered by rank. Add builds a model and view, inserts both and
 * then attaches the model in the background. Remove takes a section out at once but detaches its
 * model only after its attach has ended. Every background task goes through Track so WhenIdle can
 * wait for all of them. SaveOrder writes the current view order back to the sections and to the
 * same setting the constructor reads.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Presentation.ControlCards;

public sealed class ControlCardCollection<TView>(AudioComponentType role, IUserSettings settings,
    Func<AudioComponentCardControlEntry<TView>, IControlCardControlViewModel, TView> createView, Action<Exception> reportError) where TView : class
{
    private readonly List<ControlCardSection<TView>> _sections = [];
    private Task _pending = Task.CompletedTask;
    /// <summary>
    /// Comma-separated control keys from an earlier SaveOrder; a missing setting gives an empty
    /// order, so every card then ranks by weight alone.
    /// </summary>
    private string[] _savedOrder = settings.GetValue($"{role}_ControlCardOrder")?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];

    public ObservableCollection<TView> Views { get; } = [];
    public IReadOnlyList<ControlCardSection<TView>> Sections => _sections;
    public event Action? AvailabilityChanged;

    public void Add(AudioComponentCardControlEntry<TView> entry)
    {
        // Entries of another role, or with a key already present, are ignored, so each key appears
        // at most once.
        if (entry.ComponentType != role || _sections.Any(section => section.Entry.ControlKey == entry.ControlKey)) return;
        IControlCardControlViewModel? model = null;
        try
        {
            model = entry.ViewModelFactory();
            var view = createView(entry, model);
            var section = new ControlCardSection<TView>(entry, model, view);
            var rank = Rank(entry);
            // Inserting before the first section of greater rank keeps equal ranks in arrival
            // order; if none is greater, the card goes last.
            var index = _sections.FindIndex(existing => Rank(existing.Entry) > rank);
            if (index < 0) index = _sections.Count;
            _sections.Insert(index, section);
            Views.Insert(index, view);
            AvailabilityChanged?.Invoke();
            Track(InitializeAsync(section));
        }
        catch (Exception ex)
        {
            reportError(ex);
            // The model exists only if the factory succeeded, so a failure in createView still
            // detaches it.
            if (model is not null) Track(DetachModelAsync(model));
        }
    }

    private int Rank(AudioComponentCardControlEntry<TView> entry) =>
        ControlCardDefinitions.GetOrderRank(entry.ControlKey, entry.Weight, _savedOrder);

    private async Task InitializeAsync(ControlCardSection<TView> section)
    {
        try
        {
            if (section.Removed) return;
            if (section.Model is not null) await section.Model.Attach(section.Entry.Component);
            // Remove may have run while Attach was awaited; the section then stays not ready.
            if (!section.Removed)
            {
                section.IsReady = true;
                AvailabilityChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            reportError(ex);
            if (!section.Removed) Remove(section.Entry.ControlKey);
        }
        finally { section.Initialized.TrySetResult(); }
    }

    public void Remove(string key)
    {
        var section = _sections.FirstOrDefault(item => item.Entry.ControlKey == key);
        if (section is null) return;
        section.Removed = true;
        section.IsReady = false;
        AvailabilityChanged?.Invoke();
        _sections.Remove(section);
        Views.Remove(section.View);
        Track(DetachAsync(section));
    }

    private async Task DetachAsync(ControlCardSection<TView> section)
    {
        // Waits for InitializeAsync to end, so Detach never overlaps an Attach still in progress.
        await section.Initialization;
        if (section.Model is not null) await DetachModelAsync(section.Model);
    }

    private async Task DetachModelAsync(IControlCardControlViewModel model)
    {
        try { await model.Detach(); }
        catch (Exception ex) { reportError(ex); }
    }

    public void Clear()
    {
        foreach (var section in _sections.ToArray()) Remove(section.Entry.ControlKey);
        Views.Clear();
    }

    public void SaveOrder()
    {
        // Maps each view back to its section by reference; a view with no section yields null and
        // cancels the save.
        var ordered = Views.Select(view => _sections.FirstOrDefault(section => ReferenceEquals(section.View, view))).ToArray();
        if (ordered.Length != _sections.Count || ordered.Any(section => section is null)) return;
        _sections.Clear();
        _sections.AddRange(ordered.OfType<ControlCardSection<TView>>());
        _savedOrder = _sections.Select(section => section.Entry.ControlKey).ToArray();
        settings.SetValue($"{role}_ControlCardOrder", string.Join(",", _savedOrder));
    }

    private void Track(Task task)
    {
        // Folds the new task into the pending one; a completed pending task is simply replaced.
        _pending = _pending.IsCompleted ? task : Task.WhenAll(_pending, task);
    }

    private async Task WaitForIdleAsync()
    {
        Task pending;
        do
        {
            // Tasks tracked during the await replace the field, so the loop repeats until a wait
            // ends with no newer task.
            pending = _pending;
            await pending;
        }
        while (pending != _pending);
    }

    public Task WhenIdle => WaitForIdleAsync();
}
