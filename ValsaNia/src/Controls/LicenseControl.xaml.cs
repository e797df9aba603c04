/*
 * Builds a LicenseControlViewModel from services taken from the application's service provider and
 * uses it as the DataContext.
 */
using System.Windows.Controls;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Controls;

public partial class LicenseControl : UserControl
{
    public LicenseControl()
    {
        InitializeComponent();
        // GetRequiredService throws if any of the three services is missing, so the control fails
        // to construct rather than binding to nothing.
        var serviceProvider = System.Windows.Application.Current.GetServiceProvider();
        var viewModel = new LicenseControlViewModel(
            serviceProvider.GetRequiredService<ILicenseManagementService>(),
            serviceProvider.GetRequiredService<IExternalUrlService>(),
            serviceProvider.GetRequiredService<INotificationService>());
        DataContext = viewModel;
    }
}
