using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI
{
	/// <summary>
	/// View model for the Media Browser panel's lazy tree nav.
	/// Roots = audio components, children = browse categories (or items),
	/// grandchildren = items, deeper = sub-containers. Loading is on-demand:
	/// the view binds <see cref="IsExpanded"/> to the underlying tree item's
	/// expanded state.
	///
	/// Platform-specific UI types are kept off this class; the image and
	/// brush slots use the generic <typeparamref name="TImage"/> /
	/// <typeparamref name="TBrush"/> types.
	/// </summary>
	internal class MediaBrowserNavNodeViewModel<TImage, TBrush> : BaseViewModel
		where TImage : class
		where TBrush : class
	{
		/// <summary>
		/// Set once at construction; IsDeviceNode is computed from it and raises no change
		/// notification, so Kind must not vary after the node is bound.
		/// </summary>
		public MediaBrowserNavNodeKind Kind { get; init; }

		public string AudioComponentId { get; init; } = string.Empty;

		/// <summary>Set on Category nodes; used when assembling the request.</summary>
		public string? ContainerId { get; set; }

		public string DisplayName
		{
			get => field;
			set => SetField(ref field, value);
		} = string.Empty;

		/// <summary>
		/// HasSubTitle is derived from this without its own notification, so set SubTitle before
		/// the node is bound if the label's visibility matters.
		/// </summary>
		public string SubTitle
		{
			get => field;
			set => SetField(ref field, value);
		} = string.Empty;

		/// <summary>Whether the SubTitle label has any text to show.</summary>
		public bool HasSubTitle => !string.IsNullOrEmpty(SubTitle);

		/// <summary>
		/// Defaults to a fixed glyph so a node with no image or shell icon still shows something;
		/// placeholders override it.
		/// </summary>
		public string IconGlyph
		{
			get => field;
			set => SetField(ref field, value);
		} = "\uE7F4";

		/// <summary>
		/// HasImage is computed from this but is not re-raised when it changes, so a binding to
		/// HasImage sees only the value present when it was first read.
		/// </summary>
		public string? ImageUrl
		{
			get => field;
			set => SetField(ref field, value);
		}

		/// <summary>Whether <see cref="ImageUrl"/> is set (the per-node image slot is in use).</summary>
		public bool HasImage => !string.IsNullOrEmpty(ImageUrl);

		/// <summary>
		/// "Registration icon" of the device node. Raises
		/// <see cref="HasRegistrationIcon"/> when it changes.
		/// </summary>
		public TImage? RegistrationIcon
		{
			get => field;
			set
			{
				// SetField reports whether the value changed, so the computed HasRegistrationIcon
				// is re-announced only on a real change and a null icon hides the slot.
				if (SetField(ref field, value))
					OnPropertyChanged(nameof(HasRegistrationIcon));
			}
		}

		public bool HasRegistrationIcon => RegistrationIcon is not null;

		/// <summary>
		/// Cached shell icon for file-system nodes (drives, generic folders,
		/// generic files).
		/// </summary>
		public TImage? ShellIcon
		{
			get => field;
			set => SetField(ref field, value);
		}

		/// <summary>
		/// Foreground brush for the device node's status text.
		/// </summary>
		public TBrush? DeviceStatusColor
		{
			get => field;
			set => SetField(ref field, value);
		}

		public bool IsDeviceNode => Kind == MediaBrowserNavNodeKind.Device;

		public bool IsExpandable { get; init; }
		public bool CanFavorite { get; init; }
		public bool CanOpenInExplorer { get; init; }
		public bool CanStream { get; init; }

		/// <summary>
		/// Kept separate from CanFavorite; a node may hold true here only if the menu offering it
		/// is shown.
		/// </summary>
		public bool IsFavorite
		{
			get => field;
			set
			{
				// FavoriteMenuText is derived from IsFavorite, so it has to be re-raised here or
				// the context menu keeps showing the old label.
				if (SetField(ref field, value))
					OnPropertyChanged(nameof(FavoriteMenuText));
			}
		}

		public string FavoriteMenuText => IsFavorite ? "Remove from favorites" : "Add to favorites";

		/// <summary>True once children have been fetched (or this node is a leaf).</summary>
		public bool IsLoaded { get; set; }

		/// <summary>
		/// Notifies so the view can show progress; IsLoaded does not notify and is only a guard
		/// against fetching children twice.
		/// </summary>
		public bool IsLoading
		{
			get => field;
			set => SetField(ref field, value);
		}

		/// <summary>
		/// Two-way-bound to the TreeView item's expanded state.
		/// </summary>
		public bool IsExpanded
		{
			get => field;
			set => SetField(ref field, value);
		}

		public bool IsSelected
		{
			get => field;
			set => SetField(ref field, value);
		}

		public BrowseCategory? Category { get; set; }
		public BrowseItem? BrowseItem { get; set; }

		/// <summary>
		/// Lazy-loaded children. The TreeView binds to this.
		/// </summary>
		public ObservableCollection<MediaBrowserNavNodeViewModel<TImage, TBrush>> Children { get; } = new();

		/// <summary>
		/// Parent node in the browse tree, or the source node a search hit
		/// points at.
		/// </summary>
		public MediaBrowserNavNodeViewModel<TImage, TBrush>? Parent { get; set; }

		/// <summary>
		/// Status text shown when this container's listing came back
		/// empty.
		/// </summary>
		public string BrowseStatusMessage { get; set; } = string.Empty;

		/// <summary>
		/// Backing-store for client-side flatten search.
		/// </summary>
		public List<BrowseItem> AllBrowseItems { get; } = new();

		/// <summary>
		/// Inserted as a lone child so an unloaded expandable node shows an expander arrow; it is
		/// meant to be replaced once the real children arrive.
		/// </summary>
		public static MediaBrowserNavNodeViewModel<TImage, TBrush> CreatePlaceholder(
			MediaBrowserNavNodeViewModel<TImage, TBrush>? parent = null) => new()
		{
			DisplayName = "Loading…",
			Kind = MediaBrowserNavNodeKind.Placeholder,
			IconGlyph = "\uE895",  // Sync glyph
			Parent = parent,
		};
	}
}
