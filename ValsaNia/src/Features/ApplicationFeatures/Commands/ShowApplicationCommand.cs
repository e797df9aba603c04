/*
 * Command carrying only a fixed identifier and a display label for showing the main application
 * window.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.ApplicationFeatures.Commands;

internal class ShowApplicationCommand : ICommand
{
	public string Id => "8F7DF29A-8FED-4908-9E91-4EAD8D788998";

	public string DisplayName => "Show application";
}
