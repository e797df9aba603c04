/*
 * Code-behind for a user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace ValsaNia.Mac.Controls.Settings
{
    public partial class LicenseEntryView : UserControl
    {
        public LicenseEntryView()
        {
            // Builds the child controls from markup, so they exist before the control is used.
            InitializeComponent();
        }
    }
}
