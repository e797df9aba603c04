using ValsaNia.Controls;
using System.Collections.ObjectModel;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// ViewModel representing a group/component of audio control entries.
/// </summary>
public class AudioComponentControlGroupViewModel : BaseViewModel
{
    /// <summary>Gets the component's unique identifier.</summary>
    public string ComponentId { get; set; } = string.Empty;

    /// <summary>Gets the component brand name.</summary>
    public string Brand { get; set; } = string.Empty;

    /// <summary>Gets the component model name.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>Gets the component status.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>Gets the registered control entries for this component.</summary>
    public ObservableCollection<AudioComponentControlEntryViewModel> Controls { get; } = new();

    /// <summary>Gets the display-friendly combined view of brand and model.</summary>
    public string DisplayName => $"{Brand} {Model}";
}
