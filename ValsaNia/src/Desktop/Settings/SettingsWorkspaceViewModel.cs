/*
 * Drives the settings workspace from a navigation journal. Sections and their page objects are
 * registered by id; choosing a section or calling Open only asks the journal to navigate, and
 * OnNavigated, run from the journal's Navigated event, sets the selected section and current page,
 * opens device or preset pages with the location's context id and rebuilds the breadcrumbs. Device
 * pages are watched so a detail-title change refreshes the breadcrumbs of the page on screen.
 * Dispose detaches every handler and disposes the pages that support it.
 */
using System.ComponentModel;
using ValsaNia.Desktop.Platform;
using ValsaNia.Presentation;
using ValsaNia.Presentation.Navigation;
using ValsaNia.Presentation.Settings;
using NavigationCrumb = ValsaNia.Presentation.Navigation.NavigationCrumb;
using System.Linq;

namespace ValsaNia.Desktop.Settings;

internal sealed class SettingsWorkspaceViewModel : ObservableModel, IDisposable
{
    private readonly SettingsSectionRegistry registry = new();
    /// <summary>
    /// Holds the page for each registered section id; Add throws on a duplicate id.
    /// </summary>
    private readonly Dictionary<string, object> pages = [];
    private SettingsSection? selected;
    private object? currentPage;

    public SettingsWorkspaceViewModel(NavigationJournal navigation,
        GeneralSettingsViewModel general)
    {
        Navigation = navigation;
        General = general;
        general.AppearanceChanged += AppearanceChanged;
        navigation.Navigated += OnNavigated;
    }

    public NavigationJournal Navigation { get; }
    public GeneralSettingsViewModel General { get; }
    public IReadOnlyList<SettingsSection> Sections => registry.Sections;
    public IReadOnlyList<SettingsNavigationItem> NavigationItems => registry.NavigationItems;
    public IReadOnlyList<NavigationCrumb> Breadcrumbs { get; private set; } = Array.Empty<NavigationCrumb>();
    /// <summary>
    /// A lone section crumb is hidden; the trail shows only once a second crumb exists.
    /// </summary>
    public bool HasBreadcrumbs => Breadcrumbs.Count > 1;
    /// <summary>
    /// Only preset and device pages are checked for unsaved changes.
    /// </summary>
    public bool HasUnsavedChanges
        => pages.Values.OfType<PresetsSettingsViewModel>().Any(page => page.HasUnsavedChanges)
            || pages.Values.OfType<DeviceSettingsViewModel>().Any(page => page.HasUnsavedChanges);
    /// <summary>
    /// The user's animation setting is overridden by the macOS reduce-motion setting.
    /// </summary>
    public bool AnimationsEnabled => General.AnimationsEnabled && !MacAccessibility.ReduceMotion;

    public SettingsSection? SelectedSection
    {
        get => selected;
        set
        {
            // The setter never assigns selected; it navigates, and OnNavigated sets the selection.
            // Null or the section already selected is ignored.
            if (value is not null && value != selected)
                Navigation.Navigate(new NavigationLocation(value.Id, null));
        }
    }

    public object? CurrentPage { get => currentPage; private set => Set(ref currentPage, value); }

    public void Register(SettingsSection section, object page)
    {
        registry.Register(section);
        pages.Add(section.Id, page);
        if (page is DeviceSettingsViewModel device)
            device.PropertyChanged += OnDeviceTitleChanged;
        Changed(nameof(Sections));
        Changed(nameof(NavigationItems));
        Changed(nameof(SelectedSection));
    }

    private void OnDeviceTitleChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Breadcrumbs refresh only when the changed page is the one shown and the journal still
        // points at the selected section.
        if (args.PropertyName != nameof(DeviceSettingsViewModel.DetailTitle)
            || CurrentPage != sender
            || SelectedSection is not { } section
            || Navigation.Current.Section != section.Id)
            return;
        UpdateBreadcrumbs(section, Navigation.Current);
    }

    public void Unregister(string id)
    {
        // An id that was never registered is ignored.
        if (!pages.Remove(id)) return;

        registry.Unregister(id);
        Changed(nameof(Sections));
        Changed(nameof(NavigationItems));
        // When the removed section was on screen, the workspace navigates back to general.
        if (selected?.Id == id) Open("general");
        else Changed(nameof(SelectedSection));
    }

    public void Open(string section = "general", string? id = null) => Navigation.Navigate(new NavigationLocation(section, id));

    private void OnNavigated(NavigationLocation location)
    {
        // A device page is left on any navigation except to "favorite-devices".
        if (CurrentPage is DeviceSettingsViewModel current
            && location.Section != "favorite-devices")
            current.Leave();
        // "audio" and feature locations return here, leaving the selected section and current page
        // unchanged.
        if (location.Section == "audio" || location.IsFeature)
            return;

        var section = registry.Find(location.Section);
        // An unknown section sends the journal to general instead.
        if (section is null)
        {
            Navigation.Navigate(new NavigationLocation("general", null));
            return;
        }

        selected = section;
        CurrentPage = pages[section.Id];
        if (CurrentPage is DeviceSettingsViewModel device) device.Open(location.ContextId);
        if (CurrentPage is PresetsSettingsViewModel presets) presets.Open(location.ContextId);
        // Each visit to the updates page starts a check without awaiting it.
        if (CurrentPage is UpdatesSettingsViewModel updates) _ = updates.CheckForUpdatesAsync();
        Changed(nameof(SelectedSection));
        UpdateBreadcrumbs(section, location);
    }

    private void UpdateBreadcrumbs(SettingsSection section, NavigationLocation location)
    {
        // The detail crumb names the opened device or the preset being edited, using "New preset"
        // when the context id is "new".
        string? detail = CurrentPage switch
        {
            DeviceSettingsViewModel device => device.DetailTitle,
            PresetsSettingsViewModel { IsEditing: true } presets =>
                location.ContextId == "new" ? "New preset" : presets.Name,
            _ => null
        };
        var crumbs = new List<NavigationCrumb>
        {
            new(section.Title, new ActionCommand(() => Open(section.Id)), detail is null)
        };
        // A manual device setup adds a middle crumb that opens discovery. With a detail title too,
        // the trail has three crumbs: section, save label, detail.
        if (CurrentPage is DeviceSettingsViewModel { Setup.Manual: true } setup)
            crumbs.Add(new NavigationCrumb(setup.Setup!.SaveLabel, new ActionCommand(setup.OpenDiscovery), false));
        // The detail crumb's command does nothing.
        if (detail is not null) crumbs.Add(new NavigationCrumb(detail, new ActionCommand(static () => { }), true));
        Breadcrumbs = crumbs;
        Changed(nameof(Breadcrumbs));
        Changed(nameof(HasBreadcrumbs));
    }

    private void AppearanceChanged() => Changed(nameof(AnimationsEnabled));

    public void RefreshAppearance() => AppearanceChanged();

    public void Dispose()
    {
        General.AppearanceChanged -= AppearanceChanged;
        Navigation.Navigated -= OnNavigated;
        foreach (var device in pages.Values.OfType<DeviceSettingsViewModel>())
            device.PropertyChanged -= OnDeviceTitleChanged;
        // Only pages that are both SettingsViewModel and IDisposable are disposed.
        foreach (var disposable in pages.Values.OfType<SettingsViewModel>().OfType<IDisposable>())
            disposable.Dispose();
    }
}
