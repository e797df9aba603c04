/*
 * Keeps an observable list of utility item view models for the attached audio component. Attach
 * asks the resolver for that component's utilities, disposes and removes the previous items, and
 * wraps each utility with the shared theme service. It then hands off to the base attach. Detach
 * disposes the items before the base detach runs, so the list is empty after a detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Mac.Controls.ValueConverters;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;
using System.Linq;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

public partial class AudioComponentUtilitiesControl : UserControl
{
    public AudioComponentUtilitiesControl()
    {
        InitializeComponent();
    }
}

public class AudioComponentUtilitiesControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel
{
    private readonly IAudioComponentUtilitiesResolver<IImage> _audioComponentUtilitiesResolver;
    private readonly IThemeService _themeService;

    public ObservableCollection<UtilityItemViewModel> Utilities { get; } = [];

    public AudioComponentUtilitiesControlViewModel(
        IAudioComponentUtilitiesResolver<IImage> audioComponentUtilitiesResolver,
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IThemeService themeService)
        : base(
            notificationService,
            dispatcherService,
            AudioComponentStatus.Connecting,
            AudioComponentStatus.Connected,
            AudioComponentStatus.NotConnected)
    {
        _audioComponentUtilitiesResolver = audioComponentUtilitiesResolver;
        _themeService = themeService;
    }

    public override Task Attach(IAudioComponent audioComponent)
    {
        // The result is materialized before clearing, so if the resolver throws, the previous
        // items stay in place.
        var utilities = _audioComponentUtilitiesResolver.GetUtilitiesFor(audioComponent).ToArray();

        // Without this, attaching again without a detach would leave the old items, undisposed,
        // beside the new ones.
        ClearUtilities();
        foreach (var utility in utilities)
        {
            Utilities.Add(new UtilityItemViewModel(utility, _themeService));
        }

        return base.Attach(audioComponent);
    }

    public override Task Detach()
    {
        ClearUtilities();
        return base.Detach();
    }

    private void ClearUtilities()
    {
        // Each item is disposed before removal because Clear only drops the references.
        foreach (var item in Utilities)
        {
            item.Dispose();
        }

        Utilities.Clear();
    }
}
