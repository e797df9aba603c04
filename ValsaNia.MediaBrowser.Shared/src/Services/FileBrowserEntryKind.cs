/*
 * Distinguishes file system entries from This PC and network nodes.
 */
namespace ValsaNia.Features.MediaBrowser.Services;

internal enum FileBrowserEntryKind
{
    FileSystem,
    ThisPc,
    Network,
    NetworkComputer,
    NetworkDevice,
}
