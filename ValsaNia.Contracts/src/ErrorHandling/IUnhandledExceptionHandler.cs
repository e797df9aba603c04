/*
 * Contract that receives an exception and returns a boolean outcome for it.
 */
using System;

namespace ValsaNia.Contracts.Features.ErrorHandling;

public interface IUnhandledExceptionHandler
{
    bool HandleException(Exception exception);
}
