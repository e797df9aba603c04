using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.ApplicationFeatures.Services;

namespace ValsaNia;

/// <summary>
/// The main window's state: the application modes (the features' modes plus the entitled secondary modes added
/// through the MainWindowStub, which become modes of the registry) and the footer components.
/// </summary>
internal sealed class MainWindowViewModel
{
    private readonly IMainWindowStub _stub;

    public MainWindowViewModel(IApplicationModeRegistry modes, IMainWindowStub stub)
    {
        Modes = modes;
        _stub = stub;
        _stub.SecondaryModesChanged += (_, _) => SyncSecondaryModes();
        SyncSecondaryModes();
    }

    public IApplicationModeRegistry Modes { get; }

    public ObservableCollection<FooterComponentEntry> FooterComponents => ((MainWindowStub)_stub).FooterComponents;

    public void ShowSettingsPane(string requestOpenTab, string? contextId = null) =>
        Modes.Activate("settings", new SettingsActivationPayload(requestOpenTab, contextId));

    private void SyncSecondaryModes()
    {
        var secondary = _stub.GetSecondaryModes().Where(m => m.IsEntitled).ToList();
        foreach (var mode in secondary.Where(m => Modes.Modes.All(x => x.Id != m.Id)))
            Modes.Register(new SecondaryModeAdapter(mode));
        foreach (var gone in Modes.Modes.OfType<SecondaryModeAdapter>().Where(a => secondary.All(m => m.Id != a.Id)).ToList())
            Modes.Unregister(gone.Id);
    }
}
