/*
 * Exposes, read-only, the ApplicationShutdownReason of the current shutdown.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public interface IApplicationShutdownContext
{
    ApplicationShutdownReason Reason { get; }
}
