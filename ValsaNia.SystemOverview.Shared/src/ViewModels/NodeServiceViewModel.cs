/*
 * Holds a named service with an icon and an IsActive flag that raises change notification through
 * SetField, so bound views update when the flag changes.
 */
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels
{
    public sealed class NodeServiceViewModel : OverviewViewModel
    {
        private bool _isActive;

        public NodeServiceViewModel(string name, ImageData icon)
        {
            Name = name;
            Icon = icon;
        }

        public string Name { get; }
        public ImageData Icon { get; }

        public bool IsActive
        {
            get => _isActive;
            set => SetField(ref _isActive, value);
        }
    }
}
