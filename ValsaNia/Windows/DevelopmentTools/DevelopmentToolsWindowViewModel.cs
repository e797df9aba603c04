using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Features.DevelopmentTools.ViewModels;
using ValsaNia.Features.LicenseManagement.Services;

namespace ValsaNia.Features.DevelopmentTools.Controls;

/// <summary>
/// The developer tools window: the registered control-card controls per component, the product information
/// editor and the licence in use; Initialize loads the controls when the window opens.
/// </summary>
internal sealed class DevelopmentToolsWindowViewModel(IAudioComponentControlCardService controlCardService,
    ILicenseManagementService licenseManagementService, IAudioComponentCapabilitiesResolver capabilitiesProvider) : BaseViewModel
{
    public AudioComponentControlsBrowserViewModel ControlsBrowser { get; } = new(controlCardService, capabilitiesProvider);
    public ProductInformationEditorViewModel ProductInformationEditor { get; } = new();
    public string LicenseText => licenseManagementService.GetCurrentLicense() is { } license
        ? $"{license.LicenseType.DisplayName} ({license.Source})" : licenseManagementService.Message;

    public void Initialize()
    {
        ControlsBrowser.Refresh();
        OnPropertyChanged(nameof(LicenseText));
    }
}
