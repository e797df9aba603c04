/*
 * Loads the device node control's markup and exposes its data context as a DeviceNodeViewModel, or
 * null when it is another type.
 */
using System.Windows.Controls;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views;

public partial class DeviceNodeControl : UserControl
{
    public DeviceNodeControl()
    {
        InitializeComponent();
    }

    public DeviceNodeViewModel? NodeViewModel => DataContext as DeviceNodeViewModel;
}
