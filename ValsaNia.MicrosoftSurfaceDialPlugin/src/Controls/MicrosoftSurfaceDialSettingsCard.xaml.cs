/*
 * Code-behind that only loads the card's XAML; MicrosoftSurfaceDialFeature creates it and sets its
 * DataContext.
 */
using System.Windows.Controls;
using ValsaNia.Contracts.Features;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.MicrosoftSurfaceDialPlugin.Controls;

public partial class MicrosoftSurfaceDialSettingsCard : UserControl
{
    public MicrosoftSurfaceDialSettingsCard()
    {
        InitializeComponent();
    }
}
