using System;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
/// Periodic timer used to poll a device while transport activity is expected
/// and the device does not report state on its own.
/// </summary>
internal interface IMediaBrowserTimer : IDisposable
{
    void Start();
    void Stop();
}
