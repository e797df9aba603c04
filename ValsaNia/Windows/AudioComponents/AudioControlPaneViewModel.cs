using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Features.AudioComponents.Notifications;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// The main mode's pane: a control card (volume, input, now playing, ...) for the controlled amplifier and one for
/// the controlled music player, rebuilt whenever the controlled component of either type changes or a feature adds or
/// removes card controls at run time.
/// </summary>
internal sealed class AudioControlPaneViewModel : INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioControlCardControlsChangedNotification>
{
    private readonly IDispatcherService _dispatcher;

    public AudioControlPaneViewModel(
        IControlledAudioComponentResolver controlledComponents,
        IAudioComponentControlCardService cardService,
        IDispatcherService dispatcher,
        INotificationService notificationService,
        IUserSettings userSettings)
    {
        _dispatcher = dispatcher;
        Cards = new[] { AudioComponentType.Amplifier, AudioComponentType.MusicPlayer }
            .Select(type => new AudioComponentControlCardViewModel(type, controlledComponents, cardService, userSettings)).ToArray();
        notificationService.RegisterListener(this, true);
    }

    public IReadOnlyList<AudioComponentControlCardViewModel> Cards { get; }

    public Task HandleNotification(AudioComponentControllerSelectedComponentChangedNotification notification) =>
        _dispatcher.InvokeAsync(RebuildAsync);

    public Task HandleNotification(AudioControlCardControlsChangedNotification notification) =>
        _dispatcher.InvokeAsync(RebuildAsync);

    public async Task RebuildAsync()
    {
        foreach (var card in Cards)
            await card.RebuildAsync();
    }
}
