/*
 * Carries the shutdown reason as a settable value behind IApplicationShutdownContext.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Features.ApplicationFeatures.Services;

internal sealed class ApplicationShutdownContext : IApplicationShutdownContext
{
	public ApplicationShutdownReason Reason { get; set; }
}
