using System.Windows;
using ValsaNia.Controls.AudioComponents.ControlCard;
using System.Windows.Controls;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// Encapsulates an individual control within an audio component control card, including its key, view model, presentation
/// content, and weight.
/// </summary>
internal class AudioComponentControlCardControl
{
    private readonly bool _availableInStandby;

    /// <summary>
    /// Gets the unique key of the component control.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// Gets the view model associated with the component control.
    /// </summary>
    public IControlCardControlViewModel ViewModel { get; }

    /// <summary>
    /// Gets the UI content displayed on the card for this component.
    /// </summary>
    public UserControl Control { get; }

    /// <summary>
    /// Gets the layout weight of the component control on the card.
    /// </summary>
    public int Weight { get; }

    /// <summary>
    /// Initializes a new instance of the AudioComponentControlCardControl class with the specified control entry, view model, and
    /// user control.
    /// </summary>
    /// <param name="entry">The control entry that defines the key and weight for the component control.</param>
    /// <param name="viewModel">The view model associated with the component control.</param>
    /// <param name="content">The user control that is used to display the component control.</param>
    /// <remarks>The passed <see cref="UserControl"/> is wrapped in a new one with stretched
    /// <see cref="System.Windows.Controls.Control.HorizontalContentAlignment"/> and <see cref="System.Windows.Controls.Control.VerticalContentAlignment"/>,
    /// whose visibility follows that of the content.</remarks>
    public AudioComponentControlCardControl(AudioComponentCardControlEntry entry, IControlCardControlViewModel viewModel, UserControl content)
    {
        // Assign initial values
        Key = entry.ControlKey;
        ViewModel = viewModel;
        Weight = entry.Weight;
        // Controls flagged as available in standby stay enabled even when the component's controls
        // are unavailable.
        _availableInStandby = entry.AvailableInStandby;

        // The stretched wrapper lets the content fill the card's width and height.
        Control = new UserControl
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        // Update visibility by binding to the content's Visibility
        Control.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility)) {Source = content});
    }
    
    /// <summary>
    /// Enables or dims the control depending on whether the component's controls are available;
    /// controls available in standby stay enabled.
    /// </summary>
    /// <param name="controlsAvailable">Controls in the component are currently available or not</param>
    public void UpdatePowerAvailability(bool controlsAvailable)
    {
        Control.IsEnabled = _availableInStandby || controlsAvailable;
        // A disabled control is dimmed to half opacity. A standby-available control always stays
        // at full opacity.
        Control.Opacity = Control.IsEnabled ? 1.0 : 0.5;
    }
}
