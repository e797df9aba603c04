/*
 * Same notification pattern under other names: Set stores and notifies only on a change under
 * default equality, and Changed with a null name tells listeners that every property may have
 * changed.
 */
using System.Collections.Generic;
using System.ComponentModel; using System.Runtime.CompilerServices;
namespace ValsaNia.Presentation;
public abstract class ObservableModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Changed(property); return true;
    }
}
