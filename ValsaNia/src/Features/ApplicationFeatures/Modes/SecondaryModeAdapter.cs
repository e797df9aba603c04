using ValsaNia.Contracts.Features.ApplicationFeatures;
using System.Windows;

namespace ValsaNia.Features.ApplicationFeatures.Modes;

/// <summary>
/// Wraps an external secondary application mode so it can be hosted by the application mode registry
/// without changing the external implementation.
/// </summary>
internal sealed class SecondaryModeAdapter : IApplicationMode
{
	private readonly ISecondaryApplicationMode _inner;

	public SecondaryModeAdapter(ISecondaryApplicationMode inner)
	{
		_inner = inner;
	}

	public string Id => _inner.Id;

	public string DisplayName => _inner.DisplayName;

	public string IconPathData => _inner.IconPathData;

	public System.Windows.Media.ImageSource? IconSource => _inner.IconSource;

	public int Order => _inner.Order;

	public UIElement CreateContent(IServiceProvider services) => _inner.CreateContent(services);
}
