/*
 * Contract for a switchable application mode: its id, label, icon data, sort position (0 by
 * default) and a factory for its UI content.
 */
using System.Windows;
using System.Windows.Media;

namespace ValsaNia.Features.ApplicationFeatures.Modes;

public interface IApplicationMode
{
	string Id { get; }

	string DisplayName { get; }

	string IconPathData { get; }

	ImageSource? IconSource => null;

	int Order => 0;

	UIElement CreateContent(IServiceProvider services);
}
