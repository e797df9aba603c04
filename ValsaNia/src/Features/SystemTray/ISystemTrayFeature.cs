/*
 * Feature contract that adds a way to hide the main window.
 */
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.SystemTray
{
    public interface ISystemTrayFeature : IFeature
    {
        void HideWindow();
    }
}
