/*
 * Keeps the file-browser branch of the navigation tree in step with the current file-browser
 * location, and turns browse entries into row view models. SynchronizeFileBrowserTreeAsync starts
 * at the FileBrowserRoot node and walks toward the target path one level at a time. At each level
 * it creates any missing nodes, loads their children through _fileBrowserService.Browse on a
 * thread-pool thread, and then selects the final node. Each new folder node gets a placeholder
 * child so it shows as expandable, and IsLoaded stops the same node from being browsed twice.
 * Back, forward, up and entry activation all go through NavigateFileBrowserAsync. Path tests use
 * PathsEqual and IsSameOrDescendant, which return false on bad input instead of throwing.
 */
using System.IO;
using System.Threading;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel<TImage, TBrush> : BaseViewModel, IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
    /// <summary>
    /// Joins the entry with its registry registration and its active component, both matched by
    /// AudioComponentId. A blank id gives no registration icon, no component and an empty utilities
    /// array.
    /// </summary>
    private FileBrowserEntryViewModel<TImage, TBrush> MapToFileBrowserEntryViewModel(FileBrowserEntry entry)
    {
        var registration = string.IsNullOrWhiteSpace(entry.AudioComponentId)
            ? null
            : _audioComponentRegistry.FindRegistrationById(entry.AudioComponentId);
        // Only ActiveComponents is searched, so a component that is registered but not active
        // yields null here. Its utilities then stay empty and its status falls back to default.
        var component = string.IsNullOrWhiteSpace(entry.AudioComponentId)
            ? null
            : _audioComponentManager.ActiveComponents.FirstOrDefault(component => component.Id == entry.AudioComponentId);
        var utilities = component is null
            ? []
            : _utilitiesResolver.GetUtilitiesFor(component)
                .Select(utility => new MediaBrowserUtilityViewModel<TImage, TBrush>(utility, _themeService, _ui))
                .ToArray();
        var viewModel = new FileBrowserEntryViewModel<TImage, TBrush>(_ui)
        {
            FullPath = entry.FullPath,
            Name = entry.Name,
            IsDirectory = entry.IsDirectory,
            IsDrive = entry.IsDrive,
            CanPlay = entry.CanPlay,
            CanFavorite = CanFavoriteFolder(entry),
            IsFavorite = CanFavoriteFolder(entry) && _fileBrowserService.IsFavoriteFolder(entry.FullPath),
            TypeDescription = entry.TypeDescription,
            IsFavoriteShortcut = entry.IsFavoriteShortcut,
            Kind = entry.Kind,
            DateModified = entry.DateModified,
            Size = entry.Size,
            AudioComponentId = entry.AudioComponentId,
            RegistrationIcon = _ui.DecodeImage(registration?.Icon),
            ConnectionStatus = entry.AudioComponentId is null ? null : (component?.Status ?? default),
            Utilities = utilities,
        };

        // Network-device entries take their icon from "shell:Network" instead of their own path.
        // The last argument is true for any entry whose Kind is not the default.
        viewModel.ShellIcon = _ui.GetFileIcon(
            entry.Kind == FileBrowserEntryKind.NetworkDevice ? "shell:Network" : entry.FullPath,
            entry.IsDirectory,
            entry.IsDrive,
            entry.Kind != default);
        return viewModel;
    }

    /// <summary>
    /// Rebuilds the root's children from the home entries, keeping directories only. Marking the
    /// root loaded stops PopulateFileBrowserTreeChildrenAsync from browsing it again. First throws
    /// if no FileBrowserRoot node exists.
    /// </summary>
    private void PopulateFileBrowserRootNodes(IReadOnlyList<FileBrowserEntry> entries)
    {
        var rootNode = NavTreeNodes.First(node => node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot);
        rootNode.Children.Clear();
        foreach (var entry in entries.Where(item => item.IsDirectory))
        {
            rootNode.Children.Add(CreateFileBrowserTreeNode(entry, rootNode));
        }
        rootNode.IsLoaded = true;
        rootNode.IsExpanded = true;
    }

    /// <summary>
    /// The same canFavorite value also gates open-in-explorer and streaming, so a folder that
    /// cannot be favorited offers none of the three.
    /// </summary>
    private MediaBrowserNavNodeViewModel<TImage, TBrush> CreateFileBrowserTreeNode(
        FileBrowserEntry entry,
        MediaBrowserNavNodeViewModel<TImage, TBrush> parent)
    {
        var canFavorite = CanFavoriteFolder(entry);
        var node = new MediaBrowserNavNodeViewModel<TImage, TBrush>
        {
            DisplayName = entry.Name,
            IconGlyph = "\uF12B",
            ShellIcon = _ui.GetFileIcon(entry.FullPath, isDirectory: true, entry.IsDrive, entry.Kind != default),
            Kind = MediaBrowserNavNodeKind.FileBrowserFolder,
            IsExpandable = true,
            CanFavorite = canFavorite,
            CanOpenInExplorer = canFavorite,
            CanStream = canFavorite,
            IsFavorite = canFavorite && _fileBrowserService.IsFavoriteFolder(entry.FullPath),
            ContainerId = entry.FullPath,
            Parent = parent,
        };
        // The placeholder makes the node expandable before its contents are known.
        // PopulateFileBrowserTreeNodeChildren clears it when the real children arrive.
        node.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(node));
        return node;
    }

    /// <summary>
    /// Builds a node from a bare path when synchronization needs a level that is not yet in the
    /// tree. With no entry to read from, the drive and shell flags are worked out from the path
    /// itself.
    /// </summary>
    private MediaBrowserNavNodeViewModel<TImage, TBrush> CreateFileBrowserTreeNode(
        string path,
        MediaBrowserNavNodeViewModel<TImage, TBrush> parent)
    {
        var pathRoot = Path.GetPathRoot(path);
        // For example, "D:\" has root "D:\" and counts as a drive, while "D:\Music" has root
        // "D:\", which is not equal, so it does not.
        var isDrive = !string.IsNullOrWhiteSpace(pathRoot) && PathsEqual(pathRoot, path);
        var isShellEntry = FileBrowserService.IsShellPath(path)
            || FileBrowserService.IsNetworkComputerPath(path);
        var canFavorite = CanFavoriteFolder(path);
        var node = new MediaBrowserNavNodeViewModel<TImage, TBrush>
        {
            DisplayName = GetFileBrowserDisplayName(path),
            IconGlyph = "\uF12B",
            ShellIcon = _ui.GetFileIcon(path, isDirectory: true, isDrive, isShellEntry),
            Kind = MediaBrowserNavNodeKind.FileBrowserFolder,
            IsExpandable = true,
            CanFavorite = canFavorite,
            CanOpenInExplorer = canFavorite,
            CanStream = canFavorite,
            IsFavorite = canFavorite && _fileBrowserService.IsFavoriteFolder(path),
            ContainerId = path,
            Parent = parent,
        };
        node.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(node));
        return node;
    }

    private async Task PopulateFileBrowserTreeChildrenAsync(
        MediaBrowserNavNodeViewModel<TImage, TBrush> node,
        CancellationToken cancellationToken)
    {
        // A node that is already loaded, or has no path, is left alone, so repeated expansion
        // never browses twice.
        if (node.IsLoaded || string.IsNullOrWhiteSpace(node.ContainerId))
        {
            return;
        }

        // The token only stops the task from starting. The check after the await drops a result
        // that arrives after cancellation. ConfigureAwait(true) returns to the captured context
        // before Children is changed.
        var result = await Task.Run(() => _fileBrowserService.Browse(node.ContainerId), cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        PopulateFileBrowserTreeNodeChildren(node, result.Items);
    }

    /// <summary>
    /// Applies entries that were already fetched to the first matching node found across all roots.
    /// If no node matches, nothing changes.
    /// </summary>
    private void PopulateLoadedFileBrowserTreeNode(string path, IReadOnlyList<FileBrowserEntry> entries)
    {
        foreach (var root in NavTreeNodes)
        {
            var node = FindFileBrowserTreeNode(root, path);
            if (node is not null)
            {
                PopulateFileBrowserTreeNodeChildren(node, entries);
                return;
            }
        }
    }

    private void PopulateFileBrowserTreeNodeChildren(
        MediaBrowserNavNodeViewModel<TImage, TBrush> node,
        IReadOnlyList<FileBrowserEntry> entries)
    {
        // Clearing removes the placeholder and any earlier children. The children are rebuilt as
        // new nodes, so their old expanded and loaded state is lost.
        node.Children.Clear();
        foreach (var entry in entries.Where(item => item.IsDirectory))
        {
            node.Children.Add(CreateFileBrowserTreeNode(entry, node));
        }
        node.IsLoaded = true;
    }

    /// <summary>
    /// Depth-first search using exact string comparison with no normalization. "D:\Music\"
    /// therefore does not match a node whose path is "D:\Music".
    /// </summary>
    private static MediaBrowserNavNodeViewModel<TImage, TBrush>? FindFileBrowserTreeNode(
        MediaBrowserNavNodeViewModel<TImage, TBrush> node,
        string path)
    {
        if (node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
            string.Equals(node.ContainerId, path, FileBrowserService.PathComparison))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            if (FindFileBrowserTreeNode(child, path) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    private async Task SynchronizeFileBrowserTreeAsync(
        FileBrowserLocation location,
        CancellationToken cancellationToken)
    {
        var root = NavTreeNodes.First(node => node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot);
        root.IsExpanded = true;

        // A null path stands for the home view, which is the root node itself.
        if (location.Path is null)
        {
            SelectFileBrowserTreeNode(root);
            return;
        }

        // The root's children must exist before shell nodes or matching local folders can be found
        // among them.
        if (!root.IsLoaded)
        {
            var entries = await Task.Run(_fileBrowserService.GetHomeEntries, cancellationToken).ConfigureAwait(true);
            PopulateFileBrowserRootNodes(entries);
        }

        var targetPath = location.Path;
        // Shell locations such as "shell:ThisPC" sit directly under the root. They are reused if
        // present, otherwise created and appended.
        if (FileBrowserService.IsShellPath(targetPath))
        {
            var shellNode = FindTreeChild(root, targetPath) ?? CreateFileBrowserTreeNode(targetPath, root);
            if (!root.Children.Contains(shellNode))
            {
                root.Children.Add(shellNode);
            }
            await LoadAndExpandFileBrowserTreeNodeAsync(shellNode, cancellationToken).ConfigureAwait(true);
            SelectFileBrowserTreeNode(shellNode);
            return;
        }

        if (PathsEqual(FileBrowserService.HomePath, targetPath))
        {
            SelectFileBrowserTreeNode(root);
            return;
        }

        MediaBrowserNavNodeViewModel<TImage, TBrush> navigationRoot;
        string targetRootPath;
        // A UNC path is reached through the Network node. Its first level is the computer, so
        // "\\server\share\dir" starts from "\\server".
        if (targetPath.StartsWith("\\\\", StringComparison.Ordinal))
        {
            navigationRoot = FindTreeChild(root, "shell:Network") ?? CreateFileBrowserTreeNode("shell:Network", root);
            if (!root.Children.Contains(navigationRoot))
            {
                root.Children.Add(navigationRoot);
            }
            await LoadAndExpandFileBrowserTreeNodeAsync(navigationRoot, cancellationToken).ConfigureAwait(true);
            targetRootPath = GetUncComputerPath(targetPath);
        }
        else
        {
            // If a folder already under the root contains the target, the walk starts from the
            // deepest such folder instead of going through This PC.
            var localChild = FindDescendantChild(root, targetPath);
            if (localChild is not null)
            {
                await SynchronizeFileSystemTreePathAsync(localChild, targetPath, cancellationToken).ConfigureAwait(true);
                return;
            }

            navigationRoot = FindTreeChild(root, "shell:ThisPC") ?? CreateFileBrowserTreeNode("shell:ThisPC", root);
            if (!root.Children.Contains(navigationRoot))
            {
                root.Children.Add(navigationRoot);
            }
            await LoadAndExpandFileBrowserTreeNodeAsync(navigationRoot, cancellationToken).ConfigureAwait(true);
            // For "D:\Music\Live", targetRootPath is "D:\".
            targetRootPath = Path.GetPathRoot(targetPath) ?? targetPath;
        }

        // Prefers the deepest existing folder that contains the target, then an existing node for
        // the root, and creates a root node only as a last resort.
        var current = FindDescendantChild(navigationRoot, targetPath)
            ?? FindTreeChild(navigationRoot, targetRootPath)
            ?? CreateFileBrowserTreeNode(targetRootPath, navigationRoot);
        // A node found as a containing descendant is already a child. Only a found or newly
        // created root node may need adding, and Contains prevents adding it twice.
        if (FindDescendantChild(navigationRoot, targetPath) is null &&
            !navigationRoot.Children.Contains(current))
        {
            navigationRoot.Children.Add(current);
        }

        await SynchronizeFileSystemTreePathAsync(current, targetPath, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Each pass loads the current node and moves one level down. From "D:\" toward
    /// "D:\Music\Live", the first pass reaches "D:\Music", found or created, and the second reaches
    /// "D:\Music\Live". Once the paths match, the loop stops and that node is loaded and selected.
    /// </summary>
    private async Task SynchronizeFileSystemTreePathAsync(
        MediaBrowserNavNodeViewModel<TImage, TBrush> current,
        string targetPath,
        CancellationToken cancellationToken)
    {
        while (!PathsEqual(current.ContainerId, targetPath))
        {
            await LoadAndExpandFileBrowserTreeNodeAsync(current, cancellationToken).ConfigureAwait(true);
            var child = FindDescendantChild(current, targetPath);
            if (child is null)
            {
                // The next level's path comes from GetImmediateChildPath. This covers folders the
                // browse result did not return, which are added by hand.
                var currentPath = current.ContainerId!;
                var childPath = GetImmediateChildPath(currentPath, targetPath);
                child = CreateFileBrowserTreeNode(childPath, current);
                current.Children.Add(child);
            }

            current = child;
        }

        await LoadAndExpandFileBrowserTreeNodeAsync(current, cancellationToken).ConfigureAwait(true);
        SelectFileBrowserTreeNode(current);
    }

    private async Task LoadAndExpandFileBrowserTreeNodeAsync(
        MediaBrowserNavNodeViewModel<TImage, TBrush> node,
        CancellationToken cancellationToken)
    {
        // IsLoading is reset in finally even when loading is cancelled or throws. IsExpanded is
        // set only after the load succeeds.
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
    /// Looks at direct children only, using an exact path match.
    /// </summary>
    private static MediaBrowserNavNodeViewModel<TImage, TBrush>? FindTreeChild(
        MediaBrowserNavNodeViewModel<TImage, TBrush> parent,
        string path)
    {
        return parent.Children.FirstOrDefault(node =>
            node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
            string.Equals(node.ContainerId, path, FileBrowserService.PathComparison));
    }

    /// <summary>
    /// Shell nodes are skipped because their paths are not file-system paths. Ordering by path
    /// length picks the longest match: of "D:\" and "D:\Music", the target "D:\Music\Live" resolves
    /// to "D:\Music".
    /// </summary>
    private static MediaBrowserNavNodeViewModel<TImage, TBrush>? FindDescendantChild(
        MediaBrowserNavNodeViewModel<TImage, TBrush> parent,
        string targetPath)
    {
        return parent.Children
            .Where(node => node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
                           !string.IsNullOrWhiteSpace(node.ContainerId) &&
                           !FileBrowserService.IsShellPath(node.ContainerId) &&
                           IsSameOrDescendant(node.ContainerId, targetPath))
            .OrderByDescending(node => node.ContainerId!.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// "\\server\share\dir" loses its prefix to become "server\share\dir". The host is "server", so
    /// the result is "\\server". Trailing separators are trimmed first, so "\\server\" also yields
    /// "\\server".
    /// </summary>
    private static string GetUncComputerPath(string path)
    {
        var pathRoot = path;
        var withoutPrefix = pathRoot[2..].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var separatorIndex = withoutPrefix.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        var host = separatorIndex < 0 ? withoutPrefix : withoutPrefix[..separatorIndex];
        return @"\\" + host;
    }

    // ===== Selection synchronisation =====

    private void SelectFileBrowserTreeNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        // The flag stays true while selection is cleared and SelectedNavNode is assigned. The
        // finally block resets it even if a setter throws.
        _isSynchronizingFileBrowserTree = true;
        try
        {
            foreach (var treeNode in NavTreeNodes)
            {
                ClearTreeSelection(treeNode);
            }

            // Every ancestor is expanded so the selected node is visible in the tree.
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
    /// Same steps as SelectFileBrowserTreeNode, but it raises the device-tree flag instead.
    /// </summary>
    private void SelectDeviceTreeNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        _isSynchronizingDeviceTree = true;
        try
        {
            foreach (var treeNode in NavTreeNodes)
            {
                ClearTreeSelection(treeNode);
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
    /// The depth count includes the node itself. A node at root→This PC→"D:\" has depth 3, so four
    /// breadcrumbs mean the view is below it.
    /// </summary>
    private bool IsBrowsingBelowTreeNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        return BreadcrumbItems.Count > GetTreeNodeDepth(node);
    }

    private static int GetTreeNodeDepth(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        var depth = 0;
        for (var current = node; current is not null; current = current.Parent)
        {
            depth++;
        }
        return depth;
    }

    private static MediaBrowserNavNodeViewModel<TImage, TBrush> GetTreeRoot(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        while (node.Parent is not null)
        {
            node = node.Parent;
        }
        return node;
    }

    /// <summary>
    /// Recurses through the whole subtree, placeholders included, so only one node can remain
    /// selected.
    /// </summary>
    private static void ClearTreeSelection(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        node.IsSelected = false;
        foreach (var child in node.Children)
        {
            ClearTreeSelection(child);
        }
    }

    /// <summary>
    /// Parent "D:\" and target "D:\Music\Live" give "Music\Live", so the next level is "D:\Music".
    /// </summary>
    private static string GetImmediateChildPath(string parentPath, string targetPath)
    {
        var relativePath = Path.GetRelativePath(parentPath, targetPath);
        // A rooted result means the paths are on different roots, for example a network computer
        // and a share on it, so the next step is the target's own root.
        if (Path.IsPathRooted(relativePath))
        {
            return Path.GetPathRoot(targetPath) ?? targetPath;
        }
        var separatorIndex = relativePath.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        var childName = separatorIndex < 0 ? relativePath : relativePath[..separatorIndex];
        return Path.Combine(parentPath, childName);
    }

    /// <summary>
    /// "D:\Music" against "D:\Music\Live" gives "Live", which is true. Against "D:\Movies" it gives
    /// "..\Movies", which is false, and against itself it gives ".", which is true. Unparseable
    /// paths give false instead of throwing.
    /// </summary>
    internal static bool IsSameOrDescendant(string ancestorPath, string candidatePath)
    {
        try
        {
            var relativePath = Path.GetRelativePath(ancestorPath, candidatePath);
            return relativePath == "."
                || (!Path.IsPathRooted(relativePath)
                    && relativePath != ".."
                    && !relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                    && !relativePath.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank or null input is never equal, even to itself. Both sides are made full and stripped of
    /// trailing separators, so "D:\Music\" equals "D:\Music". Relative input resolves against the
    /// process's current directory.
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
                FileBrowserService.PathComparison);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    private async Task ActivateFileBrowserEntryAsync(FileBrowserEntryViewModel<TImage, TBrush> entry)
    {
        // Null entries and files are ignored; only folders navigate.
        if (entry?.IsDirectory != true)
        {
            return;
        }

        await NavigateFileBrowserAsync(new FileBrowserLocation(entry.FullPath)).ConfigureAwait(true);
    }

    private async Task NavigateFileBrowserBackAsync()
    {
        if (_fileBrowserBackStack.Count == 0)
        {
            return;
        }

        // The current location moves onto the forward stack and the popped one is visited.
        // addHistory: false is passed so that this step is not recorded as a new entry.
        var target = _fileBrowserBackStack.Pop();
        _fileBrowserForwardStack.Push(_fileBrowserLocation);
        await NavigateFileBrowserAsync(target, addHistory: false).ConfigureAwait(true);
        NotifyFileBrowserNavigationStateChanged();
    }

    private async Task NavigateFileBrowserForwardAsync()
    {
        if (_fileBrowserForwardStack.Count == 0)
        {
            return;
        }

        // Mirrors back navigation: the current location goes onto the back stack.
        var target = _fileBrowserForwardStack.Pop();
        _fileBrowserBackStack.Push(_fileBrowserLocation);
        await NavigateFileBrowserAsync(target, addHistory: false).ConfigureAwait(true);
        NotifyFileBrowserNavigationStateChanged();
    }

    /// <summary>
    /// Steps up in a set order. Home and shell locations go to home, and a network computer goes to
    /// Network. A folder whose parent is the profile goes to home, and a This PC entry goes to This
    /// PC. A path root goes to its computer or to This PC, and anything else goes to its parent.
    /// </summary>
    private async Task NavigateFileBrowserUpAsync()
    {
        var currentPath = _fileBrowserLocation.Path;
        if (currentPath is null)
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home).ConfigureAwait(true);
            return;
        }

        if (FileBrowserService.IsShellPath(currentPath))
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home).ConfigureAwait(true);
            return;
        }

        if (FileBrowserService.IsNetworkComputerPath(currentPath))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:Network")).ConfigureAwait(true);
            return;
        }

        var userProfilePath = FileBrowserService.HomePath;
        var parent = Directory.GetParent(currentPath)?.FullName;
        // A folder directly inside the profile folder, such as its Music folder, goes up to the
        // home view rather than to the profile path itself.
        if (parent is not null && PathsEqual(parent, userProfilePath))
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home).ConfigureAwait(true);
            return;
        }

        // Checks the path against the This PC entries, so drives and special folders listed there
        // go up to This PC.
        var isRoot = _fileBrowserService.GetThisPcEntries()
            .Any(entry => PathsEqual(entry.FullPath, currentPath));
        if (isRoot)
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:ThisPC")).ConfigureAwait(true);
            return;
        }

        // A UNC share root such as "\\server\share" goes up to "\\server". A local root that is
        // not among the This PC entries goes to This PC.
        if (PathsEqual(Path.GetPathRoot(currentPath), currentPath))
        {
            var target = currentPath.StartsWith("\\\\", StringComparison.Ordinal)
                ? new FileBrowserLocation(GetUncComputerPath(currentPath))
                : new FileBrowserLocation("shell:ThisPC");
            await NavigateFileBrowserAsync(target).ConfigureAwait(true);
            return;
        }

        // With no parent directory, navigation falls back to home.
        await NavigateFileBrowserAsync(parent is null
            ? FileBrowserLocation.Home
            : new FileBrowserLocation(parent)).ConfigureAwait(true);
    }

    /// <summary>
    /// Acts only on targets whose CanFavorite is true. Any other target returns before the
    /// favorites refresh.
    /// </summary>
    private void ToggleFavorite(object? target)
    {
        if (target is FileBrowserEntryViewModel<TImage, TBrush> { CanFavorite: true } fileTarget)
        {
            ToggleFileFolderFavorite(fileTarget.FullPath);
        }
        else if (target is BrowseItemViewModel<TImage, TBrush> { CanFavorite: true } containerTarget)
        {
            ToggleSourceFavorite(CreateSourceFavorite(containerTarget));
        }
        else if (target is MediaBrowserNavNodeViewModel<TImage, TBrush> { CanFavorite: true } treeNode)
        {
            switch (treeNode.Kind)
            {
                // Folder nodes toggle by file path. Other nodes are treated as source containers,
                // using the node's AudioComponentId.
                case MediaBrowserNavNodeKind.FileBrowserFolder when treeNode.ContainerId is { } folderPath:
                    ToggleFileFolderFavorite(folderPath);
                    break;
                case var _ when treeNode.BrowseItem is { IsContainer: true } containerItem:
                    ToggleSourceFavorite(CreateSourceFavorite(containerItem, treeNode.AudioComponentId));
                    break;
                default:
                    return;
            }
        }
        else
        {
            return;
        }

        RefreshFavoritesAfterChange();
    }
}
