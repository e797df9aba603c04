/*
 * Provides view models for the volume, input and playback cards, each holding one state snapshot
 * with its card definition and the commands it exposes. Replacing the state through Update raises
 * a change notification, and the input card also keeps a selected input matched against the
 * current state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;

namespace ValsaNia.Presentation.ControlCards;

public abstract class ControlCardViewModel<TState>(ControlCardDefinition definition) : INotifyPropertyChanged, IControlCardViewModel
{
    public TState State { get; private set; } = default!;
    public ControlCardDefinition Definition { get; } = definition;
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Update(TState state) { State = state; Changed(nameof(State)); }
    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class VolumeCardViewModel(ICommand volumeDown, ICommand volumeUp, ICommand mute) : ControlCardViewModel<VolumeCardState>(ControlCardDefinitions.Volume)
{
    public ICommand VolumeDown { get; } = volumeDown;
    public ICommand VolumeUp { get; } = volumeUp;
    public ICommand Mute { get; } = mute;
}

public sealed class InputCardViewModel(ICommand select) : ControlCardViewModel<InputCardState>(ControlCardDefinitions.Input)
{
    public ICommand SelectInput { get; } = select;
    private InputCardItem? _selectedInput;
    public InputCardItem? SelectedInput
    {
        get => _selectedInput;
        set
        {
            // Resolves by Id against the current inputs, so the stored item is always the current
            // state's instance, or null when nothing matches.
            var resolved = State.Inputs.FirstOrDefault(item => item.Id == value?.Id);
            if (Equals(_selectedInput, resolved)) return;
            _selectedInput = resolved;
            Changed();
        }
    }

    public void Apply(InputCardState state, bool preserveSelection)
    {
        // The Id is read before Update because the setter resolves against State; preserving keeps
        // the current pick if the new inputs still hold it, and uses the active Id only when
        // nothing is selected.
        var selectedId = preserveSelection ? (SelectedInput?.Id ?? state.ActiveId) : state.ActiveId;
        Update(state);
        SelectedInput = state.Inputs.FirstOrDefault(item => item.Id == selectedId);
    }
}

public sealed class PlaybackCardViewModel(ICommand previous, ICommand playPause, ICommand next) : ControlCardViewModel<PlaybackCardState>(ControlCardDefinitions.Playback)
{
    public ICommand Previous { get; } = previous;
    public ICommand PlayPause { get; } = playPause;
    public ICommand Next { get; } = next;
}
