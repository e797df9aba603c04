/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.ConnectionManagement;

public sealed partial class DeviceAddressChangesView : UserControl
{
    public DeviceAddressChangesView()
    {
        InitializeComponent();
    }
}
