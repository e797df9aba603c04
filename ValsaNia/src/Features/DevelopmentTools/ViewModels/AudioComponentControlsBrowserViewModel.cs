/*
 * Loads registered control cards for a development browser and groups them by component. Refresh
 * reads key/value pairs from the control card service, sorts groups by key and each group's
 * entries by weight, and wraps each entry in an entry view model that shares the capabilities
 * resolver. After a load, selecting the first group also selects its first control. The loading
 * flag and status text report progress, and load errors end up in the status text.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Utilities;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// ViewModel for the Control Card Browser development tool.
/// Displays all registered audio component controls grouped by component,
/// and shows the group, UI controls, and capabilities for the selected entry.
/// </summary>
public class AudioComponentControlsBrowserViewModel : BaseViewModel
{
    private readonly IAudioComponentControlCardService _controlCardService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    private AudioComponentControlGroupViewModel? _selectedComponent;
    private AudioComponentControlEntryViewModel? _selectedControl;
    private bool _isLoading;
    /// <summary>
    /// Shown until Refresh runs; the constructor does not load anything.
    /// </summary>
    private string _statusMessage = "Click Refresh to load registered controls.";

    public AudioComponentControlsBrowserViewModel(
        IAudioComponentControlCardService controlCardService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _controlCardService = controlCardService;
        _capabilitiesProvider = capabilitiesProvider;

        Components = new ObservableCollection<AudioComponentControlGroupViewModel>();

        // The command parameter is ignored; every execution reloads everything.
        RefreshCommand = new RelayCommand(_ => Refresh());
    }

    // === Collections ===

    public ObservableCollection<AudioComponentControlGroupViewModel> Components { get; }

    // === Selected Items ===

    public AudioComponentControlGroupViewModel? SelectedComponent
    {
        get => _selectedComponent;
        set
        {
            // The dependent updates run only when SetField reports a change.
            // SelectedComponentControls has no backing field, so its change must be raised by
            // hand.
            if (SetField(ref _selectedComponent, value))
            {
                OnPropertyChanged(nameof(SelectedComponentControls));
                // Choosing a group selects that group's first control, or null when the selection
                // is cleared.
                SelectedControl = SelectedComponentControls?.FirstOrDefault();
            }
        }
    }

    /// <summary>
    /// Reads straight from the selected group, so it is null whenever no group is selected.
    /// </summary>
    public IEnumerable<AudioComponentControlEntryViewModel>? SelectedComponentControls
    {
        get => _selectedComponent?.Controls;
    }

    public AudioComponentControlEntryViewModel? SelectedControl
    {
        get => _selectedControl;
        set => SetField(ref _selectedControl, value);
    }

    // === Status Properties ===

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetField(ref _isLoading, value);
    }

    /// <summary>Total number of components with registered controls.</summary>
    public int TotalComponentCount => Components.Count;

    /// <summary>Total number of registered UI controls across all components.</summary>
    public int TotalControlCount => Components.Sum(c => c.Controls.Count);

    // === Commands ===

    public ICommand RefreshCommand { get; }

    // === Methods ===

    public void Refresh()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading controls...";
            // Groups from the previous load are dropped before fetching. A failure part-way leaves
            // only the groups added before it.
            Components.Clear();

            var allRegisteredControls = _controlCardService.GetAllRegisteredControls();

            // Groups appear in the default sort order of their component id keys.
            foreach (var componentEntry in allRegisteredControls.OrderBy(x => x.Key))
            {
                var componentId = componentEntry.Key;
                var cardEntries = componentEntry.Value;

                // Skipping empty arrays keeps every group non-empty, so First below always finds
                // an entry.
                if (cardEntries.Length == 0)
                    continue;

                // Get component info from the first card entry
                var firstCard = cardEntries.First();
                // The group header shows the first entry's component details.
                var component = firstCard.Component;

                var componentVm = new AudioComponentControlGroupViewModel
                {
                    ComponentId = componentId,
                    Brand = component.Brand,
                    Model = component.Model,
                    Status = component.Status.ToString()
                };

                // Add all control entries for this component
                foreach (var entry in cardEntries.OrderBy(e => e.Weight))
                {
                    var controlVm = new AudioComponentControlEntryViewModel(
                        entry,
                        _capabilitiesProvider);
                    componentVm.Controls.Add(controlVm);
                }

                Components.Add(componentVm);
            }

            // Both counts are computed on read, so bindings must be told after Components is
            // rebuilt. For example, groups with 3 and 1 entries give 2 components and 4 controls.
            OnPropertyChanged(nameof(TotalComponentCount));
            OnPropertyChanged(nameof(TotalControlCount));

            if (Components.Count > 0)
            {
                // This setter also selects the first control of this group.
                SelectedComponent = Components.First();
                StatusMessage = $"Loaded {TotalComponentCount} component(s) with {TotalControlCount} control(s).";
            }
            else
            {
                StatusMessage = "No registered controls found. Connect a device to see its controls.";
            }
        }
        catch (Exception ex)
        {
            // An exception from the service or from building a view model ends the load and is
            // reported here.
            StatusMessage = $"Error loading controls: {ex.Message}";
        }
        finally
        {
            // Runs on both success and failure, so the loading indicator never stays on.
            IsLoading = false;
        }
    }
}
