/*
 * Carries a device service's name and optional icon for display, plus an IsActive flag the UI can
 * bind and toggle, with change notification through SetField.
 */
using System.Windows.Media.Imaging;
using ValsaNia.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>UI item representing a service available on a device.</summary>
public sealed class NodeServiceViewModel : BaseViewModel
{
    private bool _isActive;

    public string Name { get; }
    public BitmapImage? Icon { get; }

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public NodeServiceViewModel(string name, BitmapImage? icon)
    {
        Name = name;
        Icon = icon;
    }
}
