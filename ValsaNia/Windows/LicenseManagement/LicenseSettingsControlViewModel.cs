/*
 * Shows the current licence as one line of text and offers a command that releases it. The command
 * awaits the view's confirmation handler, deactivates the licence, awaits the success handler and
 * then restarts the program. The text changes only when RefreshLicenseDisplay is called.
 */
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Controls;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Utilities;

namespace ValsaNia.Features.LicenseManagement.Controls;

/// <summary>
/// The licence settings tab (LicenseSettingsControl): shows the licence state of the ValsaNia.Features licence service and releases
/// the licence after the control's confirmation, then restarts the program.
/// </summary>
internal class LicenseSettingsControlViewModel : BaseViewModel
{
    private readonly ILicenseManagementService _licenseManagementService;
    private string _licenseText = "";

    public LicenseSettingsControlViewModel(ILicenseManagementService licenseManagementService, IApplicationLifetimeService lifetimeService)
    {
        _licenseManagementService = licenseManagementService;
        ReleaseLicenseCommand = new AsyncRelayCommand(async () =>
        {
            // With no confirmation handler attached the command returns at once, so the view must
            // subscribe before the button can release anything.
            if (ConfirmReleaseLicenseRequested is null || !await ConfirmReleaseLicenseRequested())
                return;
            await _licenseManagementService.DeactivateLicenseAsync();
            if (LicenseReleasedSuccessfully is not null)
                await LicenseReleasedSuccessfully();
            // Restart comes last so that the success handler has finished before the program goes
            // down.
            lifetimeService.Restart();
        }, () => _licenseManagementService.GetCurrentLicense() is not null);
    }

    public event Func<Task<bool>>? ConfirmReleaseLicenseRequested;
    public event Func<Task>? LicenseReleasedSuccessfully;

    public string LicenseText { get => _licenseText; private set => SetField(ref _licenseText, value); }
    public ICommand ReleaseLicenseCommand { get; }

    public void RefreshLicenseDisplay()
    {
        var license = _licenseManagementService.GetCurrentLicense();
        // Without a licence the service's message is shown; otherwise a type named X with status Y
        // reads "X (Y)", followed by ", until" and the end date in local short form when one
        // exists.
        LicenseText = license is null
            ? _licenseManagementService.Message
            : $"{license.LicenseType.DisplayName} ({_licenseManagementService.Status})" + (license.EndDateUtc is { } end ? $", until {end.ToLocalTime():d}" : "");
    }
}
