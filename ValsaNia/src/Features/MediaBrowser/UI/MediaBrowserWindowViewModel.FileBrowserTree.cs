/*
 * Keeps the file-browser branch of the navigation tree, the breadcrumb bar and the back/forward
 * history in step with the current file-browser location, and handles the favorite, refresh and
 * local-streaming commands that act on file entries, browse results and tree nodes.
 * SynchronizeFileBrowserTreeAsync picks an anchor under the file-browser root: a shell node, the
 * Network node, the This PC node or an existing desktop child. SynchronizeFileSystemTreePathAsync
 * then walks down one folder at a time, loading each node and creating missing children, and
 * finally selects the target. Path matching goes through PathsEqual and IsSameOrDescendant, which
 * return false for malformed paths instead of throwing.
 */
namespace ValsaNia.Features.MediaBrowser.UI;

using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using System.IO;
using System.Threading;
using System.Windows.Input;

internal partial class MediaBrowserWindowViewModel : BaseViewModel, IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
{
    /// <summary>
    /// Brings the tree to the given location. It resolves an anchor node first, then hands off to
    /// the segment walk. If the walk was not reached, the early returns select either the root or a
    /// shell node directly.
    /// </summary>
    private async Task SynchronizeFileBrowserTreeAsync(FileBrowserLocation location, CancellationToken cancellationToken)
    {
        // First throws if the tree has no FileBrowserRoot node, so NavTreeNodes must already be
        // built before any file-browser navigation.
        var root = NavTreeNodes.First(node => node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot);
        root.IsExpanded = true;
        // A null path is the home view, which the root node itself represents.
        if (location.Path is null)
        {
            SelectFileBrowserTreeNode(root);
            return;
        }

        // Home entries are read on a worker thread. ConfigureAwait(true) resumes on the UI context
        // before the root's children are populated.
        if (!root.IsLoaded)
        {
            var homeEntries = await Task.Run(_fileBrowserService.GetHomeEntries, cancellationToken).ConfigureAwait(true);
            PopulateFileBrowserRootNodes(homeEntries);
        }

        var targetPath = location.Path;
        if (FileBrowserService.IsShellPath(targetPath))
        {
            // Shell locations sit directly under the root. One is created and attached only when
            // no matching folder child exists.
            var shellNode = FindTreeChild(root, targetPath) ?? CreateFileBrowserTreeNode(targetPath, root);
            if (!root.Children.Contains(shellNode))
            {
                root.Children.Add(shellNode);
            }

            await LoadAndExpandFileBrowserTreeNodeAsync(shellNode, cancellationToken).ConfigureAwait(true);
            SelectFileBrowserTreeNode(shellNode);
            return;
        }

        // The desktop folder is shown by the root itself, so it selects the root rather than a
        // child node.
        if (PathsEqual(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), targetPath))
        {
            SelectFileBrowserTreeNode(root);
            return;
        }

        MediaBrowserNavNodeViewModel? navigationRoot;
        string rootPath;
        // UNC paths anchor under the Network node. The walk then starts from the computer path,
        // e.g. \\nas\share\music starts from \\nas.
        if (targetPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            navigationRoot = FindTreeChild(root, "shell:Network") ?? CreateFileBrowserTreeNode("shell:Network", root);
            if (!root.Children.Contains(navigationRoot))
            {
                root.Children.Add(navigationRoot);
            }

            await LoadAndExpandFileBrowserTreeNodeAsync(navigationRoot, cancellationToken).ConfigureAwait(true);
            rootPath = GetUncComputerPath(targetPath);
        }
        else
        {
            // The deepest desktop child that contains the target is used directly, so items under
            // the desktop are not duplicated below This PC.
            var desktopNode = FindDescendantChild(root, targetPath);
            if (desktopNode != null)
            {
                await SynchronizeFileSystemTreePathAsync(desktopNode, targetPath, cancellationToken).ConfigureAwait(true);
                return;
            }

            navigationRoot = FindTreeChild(root, "shell:ThisPC") ?? CreateFileBrowserTreeNode("shell:ThisPC", root);
            if (!root.Children.Contains(navigationRoot))
            {
                root.Children.Add(navigationRoot);
            }

            await LoadAndExpandFileBrowserTreeNodeAsync(navigationRoot, cancellationToken).ConfigureAwait(true);
            // For C:\Music\Rock the walk starts at C:\. A null root makes the whole target the
            // starting node.
            rootPath = Path.GetPathRoot(targetPath) ?? targetPath;
        }

        // Prefers the deepest loaded child that already contains the target, then an exact
        // root-path match, and only then creates the root node.
        var current = FindDescendantChild(navigationRoot, targetPath) ?? FindTreeChild(navigationRoot, rootPath);
        if (current is null)
        {
            current = CreateFileBrowserTreeNode(rootPath, navigationRoot);
            navigationRoot.Children.Add(current);
        }

        await SynchronizeFileSystemTreePathAsync(current, targetPath, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Descends from current toward targetPath. Each pass loads the current node and moves one
    /// level down, or further when a deeper loaded child already matches. The node whose
    /// ContainerId equals the target is loaded, expanded and selected.
    /// </summary>
    private async Task SynchronizeFileSystemTreePathAsync(
        MediaBrowserNavNodeViewModel current,
        string targetPath,
        CancellationToken cancellationToken)
    {
        // Example: current C:\ and target C:\Music\Rock. Load C:\ and create C:\Music if it is
        // absent, then load that and create C:\Music\Rock. The loop then stops.
        while (!PathsEqual(current.ContainerId, targetPath))
        {
            await LoadAndExpandFileBrowserTreeNodeAsync(current, cancellationToken).ConfigureAwait(true);

            var next = FindDescendantChild(current, targetPath);
            if (next is null)
            {
                // Relies on every node reached here having a non-null ContainerId, since it is
                // dereferenced with the null-forgiving operator.
                var nextPath = GetImmediateChildPath(current.ContainerId!, targetPath);
                next = CreateFileBrowserTreeNode(nextPath, current);
                current.Children.Add(next);
            }

            current = next;
        }

        await LoadAndExpandFileBrowserTreeNodeAsync(current, cancellationToken).ConfigureAwait(true);
        SelectFileBrowserTreeNode(current);
    }

    /// <summary>
    /// IsLoading is cleared in finally, so a failed or cancelled load never leaves the spinner
    /// stuck. IsExpanded is set only after a successful load.
    /// </summary>
    private async Task LoadAndExpandFileBrowserTreeNodeAsync(
        MediaBrowserNavNodeViewModel node,
        CancellationToken cancellationToken)
    {
        node.IsLoading = true;
        try
        {
            await PopulateFileBrowserTreeChildrenAsync(node, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            node.IsLoading = false;
        }

        node.IsExpanded = true;
    }

    /// <summary>
    /// Exact, case-insensitive id match on folder nodes only. There is no path normalisation, so
    /// C:\Music\ does not match C:\Music here.
    /// </summary>
    private static MediaBrowserNavNodeViewModel? FindTreeChild(MediaBrowserNavNodeViewModel parent, string path)
        => parent.Children.FirstOrDefault(node =>
            node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
            string.Equals(node.ContainerId, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the direct child whose path contains the target with the longest id, skipping shell
    /// nodes. For target C:\Users\me\Music with children C:\Users and C:\Users\me, it returns
    /// C:\Users\me.
    /// </summary>
    private static MediaBrowserNavNodeViewModel? FindDescendantChild(MediaBrowserNavNodeViewModel parent, string targetPath)
        => parent.Children
            .Where(node =>
                node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
                !string.IsNullOrWhiteSpace(node.ContainerId) &&
                !FileBrowserService.IsShellPath(node.ContainerId!) &&
                IsSameOrDescendant(node.ContainerId!, targetPath))
            .OrderByDescending(node => node.ContainerId!.Length)
            .FirstOrDefault();

    /// <summary>
    /// Strips the leading two characters and any trailing separators, then keeps text up to the
    /// next separator. Both \\nas\share\x and \\nas\ yield \\nas.
    /// </summary>
    private static string GetUncComputerPath(string path)
    {
        var withoutPrefix = path[2..].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var separator = withoutPrefix.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        var computer = separator < 0 ? withoutPrefix : withoutPrefix[..separator];
        return @"\\" + computer;
    }

    /// <summary>
    /// Clears selection across every tree, expands all ancestors so the node is visible, then
    /// selects it. The synchronizing flag is raised only for the duration, and the finally block
    /// resets it even if a property setter throws.
    /// </summary>
    private void SelectFileBrowserTreeNode(MediaBrowserNavNodeViewModel node)
    {
        _isSynchronizingFileBrowserTree = true;
        try
        {
            foreach (var root in NavTreeNodes)
            {
                ClearTreeSelection(root);
            }

            for (var parent = node.Parent; parent is not null; parent = parent.Parent)
            {
                parent.IsExpanded = true;
            }

            node.IsSelected = true;
            SelectedNavNode = node;
        }
        finally
        {
            _isSynchronizingFileBrowserTree = false;
        }
    }

    /// <summary>
    /// Same steps as SelectFileBrowserTreeNode, but the device-tree flag is raised instead.
    /// </summary>
    private void SelectDeviceTreeNode(MediaBrowserNavNodeViewModel node)
    {
        _isSynchronizingDeviceTree = true;
        try
        {
            foreach (var root in NavTreeNodes)
            {
                ClearTreeSelection(root);
            }

            for (var parent = node.Parent; parent is not null; parent = parent.Parent)
            {
                parent.IsExpanded = true;
            }

            node.IsSelected = true;
            SelectedNavNode = node;
        }
        finally
        {
            _isSynchronizingDeviceTree = false;
        }
    }

    /// <summary>
    /// True when the breadcrumb bar has more items than the node has levels. For a root node at
    /// depth 1, any breadcrumb beyond Desktop counts as browsing below it.
    /// </summary>
    private bool IsBrowsingBelowTreeNode(MediaBrowserNavNodeViewModel node)
        => BreadcrumbItems.Count > GetTreeNodeDepth(node);

    /// <summary>
    /// Counts the node and each ancestor, so root &gt; This PC &gt; C:\ gives 3 for the C:\ node.
    /// </summary>
    private static int GetTreeNodeDepth(MediaBrowserNavNodeViewModel node)
    {
        var depth = 0;
        for (var current = node; current is not null; current = current.Parent)
        {
            depth++;
        }

        return depth;
    }

    private static MediaBrowserNavNodeViewModel GetTreeRoot(MediaBrowserNavNodeViewModel node)
    {
        while (node.Parent is not null)
        {
            node = node.Parent;
        }

        return node;
    }

    /// <summary>
    /// Recursive, so deselection reaches every descendant, including unexpanded ones.
    /// </summary>
    private static void ClearTreeSelection(MediaBrowserNavNodeViewModel node)
    {
        node.IsSelected = false;
        foreach (var child in node.Children)
        {
            ClearTreeSelection(child);
        }
    }

    /// <summary>
    /// Returns the next folder on the way from parent to target. Parent C:\Music with target
    /// C:\Music\Rock\Live gives C:\Music\Rock. When the two paths share no root, the relative path
    /// is rooted and the target's root is returned instead.
    /// </summary>
    private static string GetImmediateChildPath(string parentPath, string targetPath)
    {
        var relative = Path.GetRelativePath(parentPath, targetPath);
        if (Path.IsPathRooted(relative))
        {
            return Path.GetPathRoot(targetPath) ?? targetPath;
        }

        var separator = relative.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        var childName = separator < 0 ? relative : relative[..separator];
        return Path.Combine(parentPath, childName);
    }

    /// <summary>
    /// Compares via a relative path rather than a prefix test. C:\Music against C:\Musicals gives
    /// ..\Musicals and is rejected, while C:\Music\Rock gives Rock and is accepted. A result of "."
    /// means the same folder.
    /// </summary>
    internal static bool IsSameOrDescendant(string ancestorPath, string candidatePath)
    {
        try
        {
            var relative = Path.GetRelativePath(ancestorPath, candidatePath);
            // A rooted result means different drives or shares. A leading .. segment means the
            // candidate lies outside the ancestor.
            return relative is "." ||
                   (!Path.IsPathRooted(relative) &&
                    relative != ".." &&
                    !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) &&
                    !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            // Invalid path characters or formats count as not related rather than propagating.
            return false;
        }
    }

    /// <summary>
    /// Blank input is never equal, so two nulls compare false. Both sides are expanded to full
    /// paths, with relative ones resolved against the current directory. Trailing separators are
    /// trimmed and case is ignored, so C:\Music\ equals c:\music.
    /// </summary>
    private static bool PathsEqual(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    private async Task ActivateFileBrowserEntryAsync(FileBrowserEntryViewModel entry)
    {
        // Null entries and files are ignored. Only directories navigate, and each navigation is
        // recorded in history.
        if (entry?.IsDirectory != true)
        {
            return;
        }

        await NavigateFileBrowserAsync(new FileBrowserLocation(entry.FullPath), recordHistory: true).ConfigureAwait(true);
    }

    private async Task NavigateFileBrowserBackAsync()
    {
        if (_fileBrowserBackStack.Count == 0)
        {
            return;
        }

        // The current location goes onto the forward stack before popping back. recordHistory is
        // false so the navigation does not push again. Forward mirrors this with the stacks
        // swapped.
        _fileBrowserForwardStack.Push(_fileBrowserLocation);
        await NavigateFileBrowserAsync(_fileBrowserBackStack.Pop(), recordHistory: false).ConfigureAwait(true);
        NotifyFileBrowserNavigationStateChanged();
    }

    private async Task NavigateFileBrowserForwardAsync()
    {
        if (_fileBrowserForwardStack.Count == 0)
        {
            return;
        }

        _fileBrowserBackStack.Push(_fileBrowserLocation);
        await NavigateFileBrowserAsync(_fileBrowserForwardStack.Pop(), recordHistory: false).ConfigureAwait(true);
        NotifyFileBrowserNavigationStateChanged();
    }

    /// <summary>
    /// Decides the parent view in priority order. Home and shell locations go to home, and a
    /// network computer goes to Network. A desktop child goes to home, and This PC entries and
    /// drive roots go to This PC. A UNC share root goes to its computer; anything else goes to its
    /// parent folder.
    /// </summary>
    private async Task NavigateFileBrowserUpAsync()
    {
        var currentPath = _fileBrowserLocation.Path;
        if (currentPath is null)
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home, recordHistory: true).ConfigureAwait(true);
            return;
        }

        if (FileBrowserService.IsShellPath(currentPath))
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home, recordHistory: true).ConfigureAwait(true);
            return;
        }

        if (FileBrowserService.IsNetworkComputerPath(currentPath))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:Network"), recordHistory: true).ConfigureAwait(true);
            return;
        }

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The desktop is shown as home, so moving up from a desktop child returns home rather than
        // opening the desktop path.
        if (Directory.GetParent(currentPath)?.FullName is { } parent &&
            PathsEqual(parent, desktopPath))
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home, recordHistory: true).ConfigureAwait(true);
            return;
        }

        var parentPath = Directory.GetParent(currentPath)?.FullName;
        // Locations listed directly in This PC move up to This PC instead of their real parent
        // folder.
        var isThisPcLocation = _fileBrowserService.GetThisPcEntries()
            .Any(entry => PathsEqual(entry.FullPath, currentPath));
        if (isThisPcLocation)
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:ThisPC"), recordHistory: true).ConfigureAwait(true);
            return;
        }

        // At a root such as C:\ there is no folder parent. UNC share roots like \\nas\share move
        // up to \\nas, local roots to This PC.
        if (PathsEqual(Path.GetPathRoot(currentPath), currentPath))
        {
            var fallback = currentPath.StartsWith(@"\\", StringComparison.Ordinal)
                ? new FileBrowserLocation(GetUncComputerPath(currentPath))
                : new FileBrowserLocation("shell:ThisPC");
            await NavigateFileBrowserAsync(fallback, recordHistory: true).ConfigureAwait(true);
            return;
        }

        await NavigateFileBrowserAsync(parentPath is null
            ? FileBrowserLocation.Home
            : new FileBrowserLocation(parentPath), recordHistory: true).ConfigureAwait(true);
    }

    /// <summary>
    /// The first matching case wins, and each case requires its own CanFavorite flag. Nothing is
    /// refreshed when no case matches. Folder nodes toggle by path; source nodes toggle their
    /// container BrowseItem using the node's component id as a fallback.
    /// </summary>
    private void ToggleFavorite(object target)
    {
        switch (target)
        {
            case FileBrowserEntryViewModel fileBrowserEntry when fileBrowserEntry.CanFavorite:
                ToggleFileFolderFavorite(fileBrowserEntry.FullPath);
                break;
            case BrowseItemViewModel browseItem when browseItem.CanFavorite:
                ToggleSourceFavorite(CreateSourceFavorite(browseItem));
                break;
            case MediaBrowserNavNodeViewModel { CanFavorite: true, Kind: MediaBrowserNavNodeKind.FileBrowserFolder } fileNode when fileNode.ContainerId is { } path:
                ToggleFileFolderFavorite(path);
                break;
            case MediaBrowserNavNodeViewModel { CanFavorite: true, BrowseItem: { IsContainer: true } item } sourceNode:
                ToggleSourceFavorite(CreateSourceFavorite(item, sourceNode.AudioComponentId));
                break;
            default:
                return;
        }

        RefreshFavoritesAfterChange();
    }

    /// <summary>
    /// Checks only the CanFavorite flag. ToggleFavorite can still do nothing for a flagged target
    /// that matches none of its cases, such as a folder node without a ContainerId.
    /// </summary>
    private bool CanToggleFavorite(object target)
        => target is MediaBrowserContentItemViewModel { CanFavorite: true }
        || target is MediaBrowserNavNodeViewModel { CanFavorite: true };

    private void ToggleFileFolderFavorite(string path)
    {
        // Toggles based on the stored state at this moment. Telemetry records only the direction
        // and category, never the path.
        var remove = _fileBrowserService.IsFavoriteFolder(path);
        if (remove)
        {
            _fileBrowserService.RemoveFavoriteFolder(path);
        }
        else
        {
            _fileBrowserService.AddFavoriteFolder(path);
        }

        _usageTelemetry.Track(
            "media-browser",
            remove ? "favorite-removed" : "favorite-added",
            "file-folder",
            null,
            null);
    }

    private void ToggleSourceFavorite(BrowseSourceFavorite favorite)
    {
        // Source favorites are keyed by the pair of audio component id and container id.
        var remove = _browseSourceFavoritesService.IsFavorite(favorite.AudioComponentId, favorite.ContainerId);
        if (remove)
        {
            _browseSourceFavoritesService.RemoveFavorite(favorite.AudioComponentId, favorite.ContainerId);
        }
        else
        {
            _browseSourceFavoritesService.AddFavorite(favorite);
        }

        _usageTelemetry.Track(
            "media-browser",
            remove ? "favorite-removed" : "favorite-added",
            "source-container",
            null,
            null);
    }

    private BrowseSourceFavorite CreateSourceFavorite(BrowseItemViewModel item)
    {
        // The component id falls back from the item's own id to the selected node's id, and then
        // to an empty string.
        var audioComponentId = !string.IsNullOrWhiteSpace(item.AudioComponentId)
            ? item.AudioComponentId
            : SelectedNavNode?.AudioComponentId ?? string.Empty;
        return new BrowseSourceFavorite(
            audioComponentId,
            item.Id,
            item.Name,
            item.ItemType,
            item.Ecosystem,
            item.SourceDeviceName,
            item.ImageUrl);
    }

    /// <summary>
    /// Builds the same favorite from a contract BrowseItem. The component id falls back to the
    /// value supplied by the caller.
    /// </summary>
    private static BrowseSourceFavorite CreateSourceFavorite(ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse.BrowseItem item, string fallbackAudioComponentId)
        => new(
            string.IsNullOrWhiteSpace(item.AudioComponentId) ? fallbackAudioComponentId : item.AudioComponentId,
            item.Id,
            item.Name,
            item.Type,
            item.Ecosystem,
            item.SourceDeviceName,
            item.ImageUrl);

    private async Task RefreshNavigationNodeAsync(MediaBrowserNavNodeViewModel node)
    {
        // Nodes already loading are skipped, so repeated refresh requests do not start overlapping
        // loads.
        if (node is null || !node.IsExpandable || node.IsLoading)
        {
            return;
        }

        // File-browser nodes refresh by re-navigating to their own location without adding history
        // entries.
        if (node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot)
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home, recordHistory: false).ConfigureAwait(true);
            return;
        }

        if (node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
            !string.IsNullOrWhiteSpace(node.ContainerId))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation(node.ContainerId), recordHistory: false).ConfigureAwait(true);
            return;
        }

        // Other nodes go back to the unloaded state, with cached items cleared and a single
        // placeholder child, before being expanded and loaded again.
        node.IsLoaded = false;
        node.AllBrowseItems.Clear();
        node.Children.Clear();
        node.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(node));
        await ExpandNavNodeAsync(node).ConfigureAwait(true);
    }

    /// <summary>
    /// Only real file-system directories qualify. Entries of any other kind are excluded even if
    /// they point at a folder.
    /// </summary>
    private static bool CanFavoriteFolder(FileBrowserEntry entry)
        => entry.IsDirectory &&
           entry.Kind == FileBrowserEntryKind.FileSystem &&
           CanFavoriteFolder(entry.FullPath);

    /// <summary>
    /// Shell locations and bare network computers cannot be favorited; a UNC share path still can.
    /// </summary>
    private static bool CanFavoriteFolder(string path)
        => !string.IsNullOrWhiteSpace(path) &&
           !FileBrowserService.IsShellPath(path) &&
           !FileBrowserService.IsNetworkComputerPath(path);

    /// <summary>
    /// Re-reads favorite flags from the services for the file list, the browse results and every
    /// tree node. Items whose state changed elsewhere pick it up here.
    /// </summary>
    private void RefreshFavoriteState()
    {
        foreach (var item in FileBrowserEntries.Where(item => item.CanFavorite))
        {
            item.IsFavorite = _fileBrowserService.IsFavoriteFolder(item.FullPath);
        }

        foreach (var item in BrowseResults.Where(item => item.CanFavorite))
        {
            item.IsFavorite = _browseSourceFavoritesService.IsFavorite(item.AudioComponentId, item.Id);
        }

        foreach (var node in NavTreeNodes)
        {
            RefreshFavoriteState(node);
        }
    }

    /// <summary>
    /// Folder nodes are checked against folder favorites; every other favoritable node is checked
    /// as a source container.
    /// </summary>
    private void RefreshFavoriteState(MediaBrowserNavNodeViewModel node)
    {
        if (node.CanFavorite && node.ContainerId is not null)
        {
            node.IsFavorite = node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder
                ? _fileBrowserService.IsFavoriteFolder(node.ContainerId)
                : _browseSourceFavoritesService.IsFavorite(node.AudioComponentId, node.ContainerId);
        }

        foreach (var child in node.Children)
        {
            RefreshFavoriteState(child);
        }
    }

    /// <summary>
    /// Remembers the chosen device and starts playback without awaiting. Failures are reported
    /// through LocalPlaybackStatusText by PlayFileBrowserPathAsync rather than by this task.
    /// </summary>
    private void StreamSelectedContentToDevice(object target)
    {
        if (target is not BrowsingSessionDeviceViewModel device)
        {
            return;
        }

        SelectedLocalPlaybackDevice = device;
        _ = PlayFileBrowserSelectionAsync(device);
    }

    private void StreamSelectedTreeNodeToDevice(BrowsingSessionDeviceViewModel device)
    {
        var node = SelectedNavNode;
        // Streams only when the selected node allows it and has a path.
        if (node is null || !node.CanStream || node.ContainerId is not { } path)
        {
            return;
        }

        SelectedLocalPlaybackDevice = device;
        _ = PlayFileBrowserPathAsync(path, node.DisplayName, device);
    }

    private async Task PlayFileBrowserSelectionAsync(BrowsingSessionDeviceViewModel? requestedTarget = null)
    {
        var selectedEntry = SelectedFileBrowserEntry;
        // An explicitly requested device overrides the remembered one. With no selected entry it
        // returns silently; with no device it shows a prompt.
        var target = requestedTarget ?? SelectedLocalPlaybackDevice;
        if (selectedEntry is null)
        {
            return;
        }

        if (target is null)
        {
            LocalPlaybackStatusText = "Select a compatible playback device.";
            return;
        }

        // ConfigureAwait(false) lets the continuation leave the UI thread, which is why
        // PlayFileBrowserPathAsync marshals its UI updates through the dispatcher.
        await PlayFileBrowserPathAsync(selectedEntry.FullPath, selectedEntry.Name, target).ConfigureAwait(false);
    }

    /// <summary>
    /// IsBusy and the starting message are set on the caller's thread before the first await.
    /// Everything after the await is dispatched, because the await does not resume on the UI
    /// context.
    /// </summary>
    private async Task PlayFileBrowserPathAsync(string path, string displayName, BrowsingSessionDeviceViewModel target)
    {
        target.IsBusy = true;
        LocalPlaybackStatusText = $"Starting stream from HiFi Control to {target.DisplayName}…";

        try
        {
            var fileCount = await _localFilePlaybackService.PlayAsync(target.Id, path, CancellationToken.None).ConfigureAwait(false);
            // Success telemetry records whether a folder or file was chosen and a bucketed file
            // count, not the path itself.
            _usageTelemetry.Track(
                "media-browser",
                "local-stream-started",
                $"selection:{(Directory.Exists(path) ? "folder" : "file")};files:{CountBucket(fileCount)}",
                null,
                "succeeded");
            // A count of exactly 1 shows the item name. Any other count, including 0, shows the
            // number of files in the selection.
            _dispatcherService.Invoke(() => LocalPlaybackStatusText = fileCount == 1
                ? $"Streaming {displayName} from HiFi Control to {target.DisplayName}"
                : $"Streaming {fileCount} files in {displayName} from HiFi Control to {target.DisplayName}");
        }
        catch (Exception ex)
        {
            // No file count is available on failure, so only the selection kind is recorded. The
            // exception message becomes the status text.
            _usageTelemetry.Track(
                "media-browser",
                "local-stream-started",
                $"selection:{(Directory.Exists(path) ? "folder" : "file")}",
                null,
                "failed");
            _dispatcherService.Invoke(() => LocalPlaybackStatusText = ex.Message);
        }
        finally
        {
            // Runs whether playback succeeded or failed, so the device is never left marked busy.
            _dispatcherService.Invoke(() => target.IsBusy = false);
        }
    }

    /// <summary>
    /// Rebuilds the whole bar, starting with a Desktop item whose path is null. C:\Music\Rock with
    /// a This PC entry for C:\ gives Desktop &gt; This PC &gt; that entry's name &gt; Music &gt;
    /// Rock.
    /// </summary>
    private void UpdateFileBrowserBreadcrumbs(FileBrowserLocation location)
    {
        BreadcrumbItems.Clear();
        AddFileBrowserBreadcrumb("Desktop", null);

        var currentPath = location.Path;
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (currentPath is null || PathsEqual(currentPath, desktopPath))
        {
            MarkLastBreadcrumb();
            return;
        }

        if (string.Equals(currentPath, "shell:ThisPC", StringComparison.OrdinalIgnoreCase))
        {
            AddFileBrowserBreadcrumb("This PC", "shell:ThisPC");
            MarkLastBreadcrumb();
            return;
        }

        if (string.Equals(currentPath, "shell:Network", StringComparison.OrdinalIgnoreCase))
        {
            AddFileBrowserBreadcrumb("Network", "shell:Network");
            MarkLastBreadcrumb();
            return;
        }

        // For \\nas\share\music the result is Desktop > Network > nas > share > music. A bare
        // computer path stops after the computer item.
        if (currentPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            AddFileBrowserBreadcrumb("Network", "shell:Network");
            var computerPath = GetUncComputerPath(currentPath);
            AddFileBrowserBreadcrumb(GetFileBrowserDisplayName(computerPath), computerPath);
            if (!FileBrowserService.IsNetworkComputerPath(currentPath))
            {
                var sharePath = Path.GetPathRoot(currentPath) ?? currentPath;
                AddFileBrowserBreadcrumb(GetFileBrowserDisplayName(sharePath), sharePath);
                AddFileSystemBreadcrumbSegments(sharePath, currentPath);
            }
            MarkLastBreadcrumb();
            return;
        }

        // Folders under the desktop omit This PC and continue straight from the Desktop item.
        if (IsSameOrDescendant(desktopPath, currentPath))
        {
            AddFileSystemBreadcrumbSegments(desktopPath, currentPath);
            MarkLastBreadcrumb();
            return;
        }

        AddFileBrowserBreadcrumb("This PC", "shell:ThisPC");
        // The most specific This PC entry containing the path wins. For C:\Users\me\Music\Rock, an
        // entry at C:\Users\me\Music beats C:\.
        var thisPcRoot = _fileBrowserService.GetThisPcEntries()
            .Where(entry => entry.Kind == FileBrowserEntryKind.FileSystem && IsSameOrDescendant(entry.FullPath, currentPath))
            .OrderByDescending(entry => entry.FullPath.Length)
            .FirstOrDefault();
        if (thisPcRoot is not null)
        {
            AddFileBrowserBreadcrumb(thisPcRoot.Name, thisPcRoot.FullPath);
            AddFileSystemBreadcrumbSegments(thisPcRoot.FullPath, currentPath);
        }
        else
        {
            // An empty or null root falls back to the whole path as the base item.
            var root = Path.GetPathRoot(currentPath) is { Length: > 0 } pathRoot ? pathRoot : currentPath;
            AddFileBrowserBreadcrumb(GetFileBrowserDisplayName(root), root);
            AddFileSystemBreadcrumbSegments(root, currentPath);
        }

        MarkLastBreadcrumb();
    }

    /// <summary>
    /// Adds one breadcrumb per folder between base and target, each with its cumulative path. Equal
    /// paths, "." results and paths on different roots add nothing.
    /// </summary>
    private void AddFileSystemBreadcrumbSegments(string basePath, string targetPath)
    {
        if (PathsEqual(basePath, targetPath))
        {
            return;
        }

        var relative = Path.GetRelativePath(basePath, targetPath);
        if (relative is "." || Path.IsPathRooted(relative))
        {
            return;
        }

        var currentPath = basePath;
        foreach (var segment in relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            currentPath = Path.Combine(currentPath, segment);
            AddFileBrowserBreadcrumb(segment, currentPath);
        }
    }

    private void AddFileBrowserBreadcrumb(string name, string? path)
    {
        // Path-less items get the id Desktop, so only the home item uses a null FileBrowserPath.
        BreadcrumbItems.Add(new BreadcrumbItemViewModel
        {
            Id = path ?? "Desktop",
            Name = name,
            IsFileBrowserLocation = true,
            FileBrowserPath = path
        });
    }

    /// <summary>
    /// Leaves at most one item flagged as last; an empty bar flags none.
    /// </summary>
    private void MarkLastBreadcrumb()
    {
        foreach (var item in BreadcrumbItems)
        {
            item.IsLast = false;
        }

        if (BreadcrumbItems.Count > 0)
        {
            BreadcrumbItems[^1].IsLast = true;
        }
    }

    /// <summary>
    /// CanNavigateFileBrowserUp is re-announced, and WPF command CanExecute states are re-queried
    /// after the history stacks change.
    /// </summary>
    private void NotifyFileBrowserNavigationStateChanged()
    {
        OnPropertyChanged(nameof(CanNavigateFileBrowserUp));
        CommandManager.InvalidateRequerySuggested();
    }
}
