using System.Collections.ObjectModel;
using System.Windows.Controls;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Features.AudioComponents.Notifications;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// The main mode's pane: the card controls (volume, input, now playing, ...) of the controlled amplifier and
/// music player, rebuilt whenever the controlled component of either type changes. Each control's view model is
/// attached to its component and detached when the pane is rebuilt.
/// </summary>
internal sealed class AudioControlPaneViewModel : INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>
{
    private static readonly AudioComponentType[] PaneTypes = [AudioComponentType.Amplifier, AudioComponentType.MusicPlayer];

    private readonly IControlledAudioComponentResolver _controlledComponents;
    private readonly IAudioComponentControlCardService _cardService;
    private readonly IDispatcherService _dispatcher;
    private readonly List<IControlCardControlViewModel> _attached = [];

    public AudioControlPaneViewModel(
        IControlledAudioComponentResolver controlledComponents,
        IAudioComponentControlCardService cardService,
        IDispatcherService dispatcher,
        INotificationService notificationService)
    {
        _controlledComponents = controlledComponents;
        _cardService = cardService;
        _dispatcher = dispatcher;
        notificationService.RegisterListener(this, true);
    }

    public ObservableCollection<UserControl> Controls { get; } = [];

    public Task HandleNotification(AudioComponentControllerSelectedComponentChangedNotification notification) =>
        _dispatcher.InvokeAsync(RebuildAsync);

    public async Task RebuildAsync()
    {
        foreach (var viewModel in _attached)
            await viewModel.Detach();
        _attached.Clear();
        Controls.Clear();

        foreach (var type in PaneTypes)
        {
            var component = _controlledComponents.FindControlledAudioComponent(type);
            if (component is null)
                continue;

            foreach (var entry in _cardService.GetControlsForComponent(component, false, type).OrderBy(e => e.Weight))
            {
                var viewModel = entry.ViewModelFactory();
                var control = entry.ControlFactory();
                control.DataContext = viewModel;
                await viewModel.Attach(component);
                _attached.Add(viewModel);
                Controls.Add(control);
            }
        }
    }
}
