/*
 * Opens a URL, given as a string or a Uri, with an optional campaign name.
 */
using System;

namespace ValsaNia.Infrastructure;

interface IExternalUrlService
{
    void OpenUrl(string url, string campaignName = null);
    void OpenUrl(Uri uri, string campaignName = null);
}
