/*
 * Handles global exceptions by logging only the exception type's name and sending one generic
 * message to the optional failure tracker and to event subscribers.
 */
using ValsaNia.Contracts.Features.ErrorHandling;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopErrorHandler(ILogger<DesktopErrorHandler> logger, IOperationFailureTracker? failures = null)
    : IGlobalExceptionHandler
{
    public event Action<string>? ErrorReported;

    public bool HandleException(Exception exception, bool terminateApplication)
    {
        logger.LogError("An operation failed ({ExceptionType}).", exception.GetType().Name);
        failures?.ReportFailure("An operation could not be completed. Please try again.");
        ErrorReported?.Invoke("An operation could not be completed. Please try again.");
        // Returns false when termination was requested and true otherwise.
        return !terminateApplication;
    }
}
