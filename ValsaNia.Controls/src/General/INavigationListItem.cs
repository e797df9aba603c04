/*
 * Navigation list items expose a name, icon string and header flag.
 */
namespace ValsaNia.Controls.General
{
    public interface INavigationListItem
    {
        string Name { get; }
        string Icon { get; }
        bool IsHeader { get; }
    }
}
