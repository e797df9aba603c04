using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Presentation.ControlCards;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// One control card (AudioComponentControlCard) for the controlled component of one type: its controls in the saved
/// order (setting "&lt;type&gt;_ControlCardOrder", as the desktop stores it), each attached to the component. After the
/// card moves a control by its section header's grip, MoveControl stores the new order.
/// </summary>
internal sealed class AudioComponentControlCardViewModel(AudioComponentType componentType, IControlledAudioComponentResolver controlledComponents,
    IAudioComponentControlCardService cardService, IUserSettings userSettings) : BaseViewModel
{
    private readonly List<(UserControl Control, string Key, IControlCardControlViewModel Model)> _sections = [];

    public ObservableCollection<UserControl> DynamicControls { get; } = [];

    public async Task RebuildAsync()
    {
        foreach (var section in _sections)
            await section.Model.Detach();
        _sections.Clear();
        DynamicControls.Clear();

        var component = controlledComponents.FindControlledAudioComponent(componentType);
        if (component is null)
            return;
        var savedOrder = userSettings.GetValue($"{componentType}_ControlCardOrder")?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];
        foreach (var entry in cardService.GetControlsForComponent(component, false, componentType)
                     .OrderBy(entry => ControlCardDefinitions.GetOrderRank(entry.ControlKey, entry.Weight, savedOrder)))
        {
            var model = entry.ViewModelFactory();
            var view = entry.ControlFactory();
            view.DataContext = model;
            // Each control shows under a section header, whose grip starts the card's drag (CardDragStartedEvent).
            var title = new[] { ControlCardDefinitions.Volume, ControlCardDefinitions.Input, ControlCardDefinitions.NowPlaying, ControlCardDefinitions.Playback }
                .FirstOrDefault(definition => definition.Key == entry.ControlKey)?.SectionTitle ?? entry.ControlKey.ToUpperInvariant();
            var control = new UserControl { Content = new StackPanel { Children = { new SectionHeader { Title = title }, view } } };
            await model.Attach(component);
            _sections.Add((control, entry.ControlKey, model));
            DynamicControls.Add(control);
        }
    }

    /// <summary>The card has already put the control from <paramref name="fromIndex"/> at <paramref name="toIndex"/>.</summary>
    public void MoveControl(int fromIndex, int toIndex)
    {
        if (fromIndex == toIndex)
            return;
        var order = DynamicControls.Select(control => _sections.First(section => section.Control == control).Key);
        userSettings.SetValue($"{componentType}_ControlCardOrder", string.Join(",", order));
    }
}

/// <summary>Holds a dragged control's place (and height) in the card while its image follows the mouse.</summary>
internal sealed class CardDropPlaceholder : UserControl
{
    public CardDropPlaceholder(double height)
    {
        Height = height;
        Content = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Margin = new Thickness(4) };
    }
}
