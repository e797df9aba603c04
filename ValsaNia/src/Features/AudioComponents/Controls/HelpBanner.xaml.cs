using System.Windows.Controls;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// Device ecosystems for which a connection help topic can be shown.
/// </summary>
public enum DeviceConnectionHelpTopic
{
    /// <summary>
    /// Each member selects a device ecosystem whose connection help can be shown.
    /// </summary>
    BluOS,
    Heos,
    MusicCast,
}
