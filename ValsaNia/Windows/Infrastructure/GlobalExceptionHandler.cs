using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Features.ErrorHandling.Services;

namespace ValsaNia.Infrastructure;

/// <summary>
/// The Windows program's IGlobalExceptionHandler: logs and reports the exception; one that ends the program goes
/// to the UnhandledExceptionHandler (error dialog, then shutdown).
/// </summary>
internal sealed class GlobalExceptionHandler(ILogger<GlobalExceptionHandler> logger) : IGlobalExceptionHandler
{
    public bool HandleException(Exception exception, bool terminateApplication)
    {
        if (terminateApplication)
            return new UnhandledExceptionHandler().HandleException(exception);

        logger.LogError(exception, "Unexpected error");
        SentryBootstrapper.RegisterException(exception);
        return true;
    }
}
