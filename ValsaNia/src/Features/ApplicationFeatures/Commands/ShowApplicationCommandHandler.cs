/*
 * Handles the show command by sending a call to the main window stub's Show through the dispatcher
 * service, so the window work runs where that service sends it.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.ApplicationFeatures.Commands;

internal class ShowApplicationCommandHandler : ICommandHandler<ShowApplicationCommand>
{
	private readonly IDispatcherService _dispatcherService;
	private readonly IMainWindowStub _mainWindowStub;

	public ShowApplicationCommandHandler(IDispatcherService dispatcherService, IMainWindowStub mainWindowStub)
	{
		_dispatcherService = dispatcherService;
		_mainWindowStub = mainWindowStub;
	}

	public async Task<IOperationResult> Handle(ShowApplicationCommand command)
	{
		await _dispatcherService.InvokeAsync(() =>
		{
			_mainWindowStub?.Show();
		});
		// Returns null, not an operation result object, once the dispatched call has finished.
		return null;
	}
}
