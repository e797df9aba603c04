/*
 * Passes an unhandled exception to SentryBootstrapper.RegisterException, shows its message in a
 * modal ApplicationErrorDialog, then requests application shutdown once the dialog closes and
 * returns false.
 */
using System;
using System.Windows;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Features.ErrorHandling.Controls;
using ValsaNia.Infrastructure;

namespace ValsaNia.Features.ErrorHandling.Services;

internal class UnhandledExceptionHandler : IUnhandledExceptionHandler
{
    public bool HandleException(Exception exception)
    {
        SentryBootstrapper.RegisterException(exception);

        var errorDialog = new ApplicationErrorDialog(exception.Message);
        errorDialog.ShowDialog();

        Application.Current.Shutdown();

        return false;
    }
}
