using System.Windows;
using System.Windows.Media;

namespace ValsaNia.Contracts.Features.ApplicationFeatures;

/// <summary>
/// A mode a feature adds beside the main modes of the Windows program (e.g. queue management).
/// </summary>
public interface ISecondaryApplicationMode
{
    string Id { get; }
    string DisplayName { get; }
    string IconPathData { get; }
    ImageSource? IconSource => null;
    int Order => 0;
    bool IsEntitled => true;
    UIElement CreateContent(IServiceProvider services);
}
