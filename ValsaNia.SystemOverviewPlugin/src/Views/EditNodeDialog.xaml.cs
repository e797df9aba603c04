/*
 * Code-behind for the edit node dialog; its constructor only loads the markup.
 */
using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views;

public partial class EditNodeDialog : UserControl
{
    public EditNodeDialog()
    {
        InitializeComponent();
    }
}
