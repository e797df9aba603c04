namespace ValsaNia.Presentation.General;

/// <summary>
/// A breadcrumb item for use in a breadcrumb navigation UI
/// </summary>
public interface IBreadcrumbItem {

	/// <summary>
	/// The name of the item for display
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Whether or not the item is the last in the breadcrumb (and thus the current selection)
	/// </summary>
	bool IsLast { get; }

}
