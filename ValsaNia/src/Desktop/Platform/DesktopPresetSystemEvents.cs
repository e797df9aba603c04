/*
 * Meets the preset system-event contract without raising any events: subscriptions are ignored,
 * and Start and Stop do nothing.
 */
using ValsaNia.Features.Presets.Services;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopPresetSystemEvents : IPresetSystemEvents
{
    public event Action<PresetSystemEvent>? Changed
    {
        add { }
        remove { }
    }

    public void Start() { }
    public void Stop() { }
}
