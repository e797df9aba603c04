/*
 * Command carrying only a fixed identifier and a display label for exiting the application.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.ApplicationFeatures.Commands;

internal class ExitApplicationCommand : ICommand
{
	public string Id => "C4BB52B3-4DAE-4347-B661-EBC05A4214B4";

	public string DisplayName => "Exit application";
}
