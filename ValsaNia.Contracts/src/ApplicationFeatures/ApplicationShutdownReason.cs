/*
 * Names why the application is shutting down; shutdown notifications and contexts carry it.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public enum ApplicationShutdownReason
{
    UserExit,
    UpdateInstallation,
    WindowsShutdown
}
