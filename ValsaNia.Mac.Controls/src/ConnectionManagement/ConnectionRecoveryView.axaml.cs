/*
 * Avalonia user control that loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.ConnectionManagement;

public sealed partial class ConnectionRecoveryView : UserControl
{
    /// <summary>
    /// Without this call the control shows none of its AXAML content.
    /// </summary>
    public ConnectionRecoveryView() => InitializeComponent();
}
