using System.Collections.Generic;

namespace ValsaNia.Features.MediaBrowser.Services
{
    /// <summary>
    /// Result of a file browser query.
    /// </summary>
    internal sealed record FileBrowserResult(
        IReadOnlyList<FileBrowserEntry> Items,
        string? ErrorMessage = null);
}
