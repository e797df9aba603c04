/*
 * Builds a lazily loaded tree of browse data for a developer tool. A refresh scans the active
 * audio components and keeps those whose resolved capabilities include a browse capability. Each
 * of those becomes a root node, with its root categories as children. Category and container nodes
 * get a placeholder child and store their capability and container id, so ExpandNodeAsync can
 * fetch their items when the node is expanded. Selecting a node copies its fields and raw
 * key-value details into a flat list for the property grid. Failures in one component or one
 * expansion become error nodes instead of stopping the rest of the tree.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Utilities;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// ViewModel for the Browse Capability Browser - a dev tool that visualizes
/// the IBrowseCapability hierarchy of all active audio components.
/// </summary>
internal class BrowseCapabilityBrowserViewModel : ValsaNia.Controls.BaseViewModel
{
    /// <summary>
    /// Supplies the list of active components that each refresh scans.
    /// </summary>
    private readonly IAudioComponentManager _audioComponentManager;
    /// <summary>
    /// Returns the capability list for each component; the refresh searches that list for the
    /// browse capability.
    /// </summary>
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    /// <summary>
    /// Backing field for SelectedNode; UpdateSelectedNodeProperties reads it directly.
    /// </summary>
    private BrowseTreeNodeViewModel? _selectedNode;
    private bool _isLoading;
    /// <summary>
    /// Shown until the first refresh, which always overwrites it.
    /// </summary>
    private string _statusMessage = "Click Refresh to discover browse-capable components.";

    public BrowseCapabilityBrowserViewModel(
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;
        RootNodes = new ObservableCollection<BrowseTreeNodeViewModel>();
        SelectedNodeProperties = new ObservableCollection<PropertyViewModel>();
        // The command discards the returned task. RefreshAsync wraps its work in its own try/catch
        // and reports errors through StatusMessage, so a failure is shown rather than lost with
        // the task.
        RefreshCommand = new RelayCommand(
            _ => _ = RefreshAsync());
    }

    /// <summary>
    /// Root nodes in the tree — one per browse-capable component.
    /// </summary>
    public ObservableCollection<BrowseTreeNodeViewModel> RootNodes { get; }

    /// <summary>
    /// Raw properties of the currently selected node, shown in the property grid.
    /// </summary>
    public ObservableCollection<PropertyViewModel> SelectedNodeProperties { get; }

    public BrowseTreeNodeViewModel? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // The property list is rebuilt only when SetField reports a change, so selecting the
            // same node again does not rebuild it.
            if (SetField(ref _selectedNode, value))
            {
                UpdateSelectedNodeProperties();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetField(ref _isLoading, value);
    }

    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Discovers all browse-capable components and populates the tree.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            // The tree and the selection are reset before scanning, so the property grid never
            // shows a node that is no longer in the tree.
            IsLoading = true;
            StatusMessage = "Scanning active components for IBrowseCapability…";
            RootNodes.Clear();
            SelectedNode = null;

            // Read once into a local, so the loop and the counts in the final status message use
            // the same collection.
            var activeComponents = _audioComponentManager.ActiveComponents;
            int browseCount = 0;

            foreach (var component in activeComponents)
            {
                var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
                var browseCapability = capabilities.FindCapability<IBrowseCapability>();
                // Components without a browse capability get no node and do not add to
                // browseCount.
                if (browseCapability is null)
                {
                    continue;
                }

                browseCount++;
                // The name is trimmed so a blank brand or model leaves no leading or trailing
                // space.
                var componentNode = new BrowseTreeNodeViewModel
                {
                    DisplayName = $"{component.Brand} {component.Model}".Trim(),
                    NodeType = "AudioComponent",
                    IconGlyph = "\uE7F4",
                    RawDetails =
                    [
                        ("Id", component.Id),
                        ("Brand", component.Brand),
                        ("Model", component.Model),
                        ("Status", component.Status.ToString()),
                        ("ComponentType", browseCapability.ComponentType.ToString()),
                        ("AudioComponentId", browseCapability.AudioComponentId),
                        ("CapabilityType", browseCapability.GetType().FullName ?? browseCapability.GetType().Name),
                        ("AllCapabilities", string.Join(", ", capabilities.Select(c => c.GetType().Name)))
                    ]
                };

                // This inner try keeps one failing component from stopping the scan; its node is
                // still added, with an error child.
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the bound
                    // collections below are changed on the context the refresh started on.
                    var rootCategories = await browseCapability.GetRootCategoriesAsync(CancellationToken.None).ConfigureAwait(true);

                    foreach (var category in rootCategories)
                    {
                        var categoryNode = new BrowseTreeNodeViewModel
                        {
                            DisplayName = category.Name,
                            NodeType = "BrowseCategory",
                            IconGlyph = string.IsNullOrEmpty(category.Icon) ? "\uF12B" : category.Icon,
                            IsExpandable = true,
                            RawDetails =
                            [
                                ("Id", category.Id),
                                ("Name", category.Name),
                                ("Icon", category.Icon),
                                ("AudioComponentId", category.AudioComponentId),
                                ("Tag", category.Tag.ToString())
                            ]
                        };
                        // Placeholder ensures the expand arrow is visible (lazy-load pattern)
                        categoryNode.Children.Add(BrowseTreeNodeViewModel.CreatePlaceholder());
                        // ExpandNodeAsync requires these two values; without them, expansion
                        // returns early and the placeholder stays.
                        categoryNode.BrowseCapability = browseCapability;
                        categoryNode.ContainerId = category.Id;
                        componentNode.Children.Add(categoryNode);
                    }

                    // Added only after all categories load, for example "Brand Model (3
                    // categories)".
                    componentNode.DisplayName += $" ({rootCategories.Count} categories)";
                }
                catch (Exception ex)
                {
                    // The error node has no RawDetails and is not expandable, so it cannot be
                    // loaded further.
                    componentNode.Children.Add(new BrowseTreeNodeViewModel
                    {
                        DisplayName = $"Error: {ex.Message}",
                        NodeType = "Error",
                        IconGlyph = "\uE783"
                    });
                }

                // The component node is added only after its children are built.
                RootNodes.Add(componentNode);
            }

            // For example, 2 browse-capable components among 5 active gives "Found 2
            // browse-capable component(s) out of 5 active."
            StatusMessage = browseCount > 0
                ? $"Found {browseCount} browse-capable component(s) out of {activeComponents.Length} active."
                : $"No browse-capable components found ({activeComponents.Length} active components).";
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-component try, such as resolving capabilities.
            // Nodes already added stay in the tree.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the loading flag is always cleared.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Called when a browse node is expanded to lazy-load its children.
    /// </summary>
    public async Task ExpandNodeAsync(BrowseTreeNodeViewModel node)
    {
        // Non-expandable nodes, nodes already loaded, and nodes missing a capability or container
        // id are left unchanged. A failed load leaves IsLoaded false, so expanding again retries.
        if (!node.IsExpandable || node.IsLoaded || node.BrowseCapability is null || node.ContainerId is null)
        {
            return;
        }

        node.IsLoading = true;
        // Removes the placeholder, or an earlier error node, before the fetched items are added.
        node.Children.Clear();

        try
        {
            // Fetches a single page, passing 0 and 200. Any items beyond those returned are only
            // counted, in the info node added below.
            var result = await node.BrowseCapability
                .BrowseAsync(node.ContainerId, 0, 200, CancellationToken.None)
                .ConfigureAwait(true);

            foreach (var item in result.Items)
            {
                // Children reuse the parent's capability. Only containers get a ContainerId, so
                // the guard above stops non-containers from loading.
                var childNode = new BrowseTreeNodeViewModel
                {
                    DisplayName = item.Name,
                    NodeType = item.Type.ToString(),
                    IconGlyph = GetIconForType(item.Type),
                    IsExpandable = item.IsContainer,
                    BrowseCapability = node.BrowseCapability,
                    ContainerId = item.IsContainer ? item.Id : null,
                    RawDetails =
                    [
                        ("Id", item.Id),
                        ("Name", item.Name),
                        ("Type", item.Type.ToString()),
                        ("IsPlayable", item.IsPlayable.ToString()),
                        ("IsContainer", item.IsContainer.ToString()),
                        ("Ecosystem", item.Ecosystem),
                        ("AudioComponentId", item.AudioComponentId),
                        ("SourceDeviceName", item.SourceDeviceName),
                        ("ImageUrl", item.ImageUrl ?? "(null)"),
                        ("Artist", item.Artist ?? "(null)"),
                        ("Album", item.Album ?? "(null)"),
                        ("Genre", item.Genre ?? "(null)"),
                        ("Duration", item.Duration?.ToString() ?? "(null)"),
                        ("NativeReference", item.NativeReference?.ToString() ?? "(null)"),
                        ("NativeReferenceType", item.NativeReference?.GetType().FullName ?? "(null)")
                    ]
                };

                // Append NativeReference properties dynamically
                if (item.NativeReference is not null)
                {
                    // Reflection reads each public readable, non-indexed property of the native
                    // reference. A getter that throws becomes "(error)", and the outer catch drops
                    // all of these extra rows if reflection itself fails.
                    try
                    {
                        var refProps = item.NativeReference.GetType().GetProperties()
                            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                            .Select(p =>
                            {
                                try
                                {
                                    return ($"NativeRef.{p.Name}", p.GetValue(item.NativeReference)?.ToString() ?? "(null)");
                                }
                                catch
                                {
                                    return ($"NativeRef.{p.Name}", "(error)");
                                }
                            })
                            .ToList();
                        // The list itself can still be changed, so these rows follow the fixed
                        // fields in the grid.
                        childNode.RawDetails.AddRange(refProps);
                    }
                    catch { }
                }

                // Add placeholder to make expandable containers show the expand arrow
                if (item.IsContainer)
                {
                    // Containers get a placeholder child so the expand arrow shows before their
                    // children are fetched.
                    childNode.Children.Add(BrowseTreeNodeViewModel.CreatePlaceholder());
                }

                node.Children.Add(childNode);
            }

            // For example, TotalCount 350 with 200 items returned adds "… and 150 more (total:
            // 350)".
            if (result.TotalCount > result.Items.Count)
            {
                node.Children.Add(new BrowseTreeNodeViewModel
                {
                    DisplayName = $"… and {result.TotalCount - result.Items.Count} more (total: {result.TotalCount})",
                    NodeType = "Info",
                    IconGlyph = "\uE946"
                });
            }

            // Gives, for example, " [200/350]". Setting IsLoaded right after stops a later
            // expansion from adding the suffix again; a failed load adds no suffix.
            node.DisplayName += $" [{result.Items.Count}/{result.TotalCount}]";
            node.IsLoaded = true;
        }
        catch (Exception ex)
        {
            // The full exception text goes into RawDetails, so it shows in the property grid when
            // the error node is selected.
            node.Children.Add(new BrowseTreeNodeViewModel
            {
                DisplayName = $"Error: {ex.Message}",
                NodeType = "Error",
                IconGlyph = "\uE783",
                RawDetails = [("Exception", ex.ToString())]
            });
        }
        finally
        {
            // Clears the node's loading flag whether the fetch succeeded or failed.
            node.IsLoading = false;
        }
    }

    /// <summary>
    /// Fills <see cref="SelectedNodeProperties"/> with raw details of the selected node.
    /// </summary>
    private void UpdateSelectedNodeProperties()
    {
        // Cleared first, so rows from the previous selection never remain, even when the selection
        // becomes null.
        SelectedNodeProperties.Clear();
        if (_selectedNode is null)
        {
            return;
        }

        // Core identification
        SelectedNodeProperties.Add(new PropertyViewModel { IsSeparator = true, Name = "Node" });
        // Values are copied when the node is selected. Later changes, such as the count suffix or
        // ChildCount after an expansion, show only after the selection changes.
        SelectedNodeProperties.Add(new PropertyViewModel("DisplayName", _selectedNode.DisplayName));
        SelectedNodeProperties.Add(new PropertyViewModel("NodeType", _selectedNode.NodeType));
        SelectedNodeProperties.Add(new PropertyViewModel("IsExpandable", _selectedNode.IsExpandable.ToString()));
        SelectedNodeProperties.Add(new PropertyViewModel("IsLoaded", _selectedNode.IsLoaded.ToString()));
        SelectedNodeProperties.Add(new PropertyViewModel("ContainerId", _selectedNode.ContainerId ?? "(null)"));
        SelectedNodeProperties.Add(new PropertyViewModel("ChildCount", _selectedNode.Children.Count.ToString()));

        // Raw details from the model
        if (_selectedNode.RawDetails.Count > 0)
        {
            // The section header is added only when there are raw details; placeholder and info
            // nodes have none.
            SelectedNodeProperties.Add(new PropertyViewModel { IsSeparator = true, Name = "Raw Details" });
            foreach (var (key, value) in _selectedNode.RawDetails)
            {
                // Pairs are listed in stored order, and duplicate keys appear as separate rows.
                SelectedNodeProperties.Add(new PropertyViewModel(key, value));
            }
        }
    }

    /// <summary>
    /// Maps a <see cref="BrowseItemType"/> to a Segoe MDL2 icon glyph.
    /// </summary>
    private static string GetIconForType(BrowseItemType type) => type switch
    {
        BrowseItemType.Playlist => "\uE93C",
        BrowseItemType.Album => "\uE77B",
        BrowseItemType.Track => "\uE8D6",
        BrowseItemType.Artist => "\uE8FD",
        BrowseItemType.Station => "\uEC4F",
        BrowseItemType.Folder => "\uF12B",
        _ => "\uE8D6"
    };
}
