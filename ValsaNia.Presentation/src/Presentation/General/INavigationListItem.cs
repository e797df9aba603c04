namespace ValsaNia.Presentation.General;

/// <summary>
/// An item for use in a navigation/selection list
/// </summary>
public interface INavigationListItem {

	/// <summary>
	/// The name of the item for display
	/// </summary>
	string Name { get; }

	/// <summary>
	/// The icon for the item in the selection list.
	/// </summary>
	string Icon { get; }

	/// <summary>
	/// When true, the item presumably labels a group in the list rather than being a selectable
	/// entry.
	/// </summary>
	bool IsHeader { get; }

}
