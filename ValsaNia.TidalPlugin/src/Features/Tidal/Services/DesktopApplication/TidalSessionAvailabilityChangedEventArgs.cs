using System;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

/// <summary>
/// Describes whether the stored Tidal session has become available.
/// </summary>
internal class TidalSessionAvailabilityChangedEventArgs(bool isAvailable) : EventArgs
{
    /// <summary>
    /// Gets a value indicating whether the stored Tidal session has become available (<c>true</c>) or
    /// is no longer available (<c>false</c>).
    /// </summary>
    public bool IsAvailable { get; } = isAvailable;
}
