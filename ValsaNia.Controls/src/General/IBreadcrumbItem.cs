/*
 * Breadcrumb items expose a name and whether they are last.
 */
namespace ValsaNia.Controls.General
{
    public interface IBreadcrumbItem
    {
        string Name { get; }
        bool IsLast { get; }
    }
}
