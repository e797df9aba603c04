/*
 * Takes an exception and a terminateApplication flag, and returns a boolean outcome.
 */
using System;

namespace ValsaNia.Contracts.Features.ErrorHandling;

public interface IGlobalExceptionHandler
{
    bool HandleException(Exception exception, bool terminateApplication);
}
