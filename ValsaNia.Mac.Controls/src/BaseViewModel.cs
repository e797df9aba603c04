/*
 * Forwards every property-change notification to the presentation base view model first, then
 * calls CommandRequery.InvalidateRequerySuggested.
 */
using System.Runtime.CompilerServices;

namespace ValsaNia.Mac.Controls;

public abstract class BaseViewModel : Presentation.BaseViewModel
{
    protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        Commands.CommandRequery.InvalidateRequerySuggested();
    }
}
