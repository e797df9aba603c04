/*
 * Supplies the text and visibility for a license banner. They are computed at construction and
 * again on each LicenseUpdatedNotification. No license, or a legacy free license, collapses the
 * banner. A trial shows the remaining days, and any other license shows the licensee.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Utilities;

namespace ValsaNia.Controls;

internal class LicenseControlViewModel : INotifyPropertyChanged, INotificationListner<LicenseUpdatedNotification>
{
    private readonly ILicenseManagementService _licenseManagementService;

    private Visibility visibility = Visibility.Collapsed;
    private string licenseText = string.Empty;

    public LicenseControlViewModel(
        ILicenseManagementService licenseManagementService,
        IExternalUrlService externalUrlService,
        INotificationService notificationService)
    {
        _licenseManagementService = licenseManagementService;

        // Registered before the first refresh, so later license changes call HandleNotification.
        notificationService.RegisterListener(this, true);

        OpenPricingCommand = new RelayCommand(_ => externalUrlService.OpenUrl("https://vendor.example/pricing", "mainwindow_upgrade"));

        // Sets the initial state; without this call the banner would stay collapsed until the
        // first notification.
        UpdateFromLicense();
    }

    public Visibility Visibility
    {
        get => visibility;
        private set => SetProperty(ref visibility, value);
    }

    public string LicenseText
    {
        get => licenseText;
        private set => SetProperty(ref licenseText, value);
    }

    public ICommand OpenPricingCommand { get; }

    public Task HandleNotification(LicenseUpdatedNotification notification)
    {
        UpdateFromLicense();
        return Task.CompletedTask;
    }

    private void UpdateFromLicense()
    {
        var license = _licenseManagementService.GetCurrentLicense();

        // Both fields are cleared along with hiding, so stale text cannot reappear.
        if (license is null || license.LicenseType is LegacyFreeLicenseType)
        {
            Visibility = Visibility.Collapsed;
            LicenseText = string.Empty;
            return;
        }

        Visibility = Visibility.Visible;

        if (license.Source == Features.LicenseManagement.LicenseSource.Trial)
        {
            var days = _licenseManagementService.GetTrialDaysRemaining();
            // For example, 3 remaining days gives "{DisplayName} Trial — 3 days remaining", and 0
            // gives "expires today".
            var daysText = days switch
            {
                0 => "expires today",
                1 => "1 day remaining",
                _ => $"{days} days remaining"
            };
            LicenseText = $"{license.LicenseType.DisplayName} Trial — {daysText}";
        }
        else
        {
            LicenseText = $"Licensed to {license.LicensedTo} ({license.LicenseType.DisplayName} license)";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no PropertyChanged, so a refresh that leaves the license unchanged
        // triggers no binding updates.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
