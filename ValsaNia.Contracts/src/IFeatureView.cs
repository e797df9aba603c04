namespace ValsaNia.Contracts.Features;

public interface IFeatureView<out TView>
    where TView : class
{
    string Id { get; }

    string DisplayName { get; }

    string IconPathData { get; }

    /// <summary>
    /// Null by default, for views that supply no icon URI.
    /// </summary>
    string? IconUri => null;

    int Order { get; }

    /// <summary>
    /// Whether this feature should be included in the Tools submenu.
    /// If false, this feature will not appear in the Tools submenu.
    /// If true, this feature will appear in the Tools submenu.
    /// </summary>
    bool ShowInToolsMenu => false;

    TView CreateView();
}
