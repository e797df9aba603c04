/*
 * Wraps one discovered registration for the setup list, with display text, an editable image and
 * an Add command that hands this row back to the caller. SetAlreadySaved disables the command and
 * changes its label to "Added".
 */
using System;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Presentation;

namespace ValsaNia.Desktop.Settings;

/// <summary>One discovered network device in the setup wizard.</summary>
internal sealed class DiscoveredDeviceRow : ObservableModel
{
    private string imageData;
    private bool alreadySaved;

    public DiscoveredDeviceRow(AudioComponentRegistration registration, Action<DiscoveredDeviceRow> add)
    {
        Registration = registration;
        // Starts with the registration's icon, or an empty string when there is none.
        imageData = registration.Icon?.Base64 ?? string.Empty;
        Add = new(() => add(this), () => !alreadySaved);
    }

    public AudioComponentRegistration Registration { get; }
    public string Name => Registration.DisplayName;
    public string Description => $"{Registration.EcosystemLabel} · {Registration.BrandName} {Registration.ModelName} · {Registration.HostName}";

    public string ImageData
    {
        get => imageData;
        set => Set(ref imageData, value);
    }

    public ActionCommand Add { get; }

    public string AddLabel => alreadySaved ? "Added" : "Add";

    public void SetAlreadySaved(bool saved)
    {
        // Returns early when the state is unchanged, so no notification or command refresh is
        // raised.
        if (alreadySaved == saved) return;
        alreadySaved = saved;
        Changed(nameof(AddLabel));
        Add.Refresh();
    }
}
