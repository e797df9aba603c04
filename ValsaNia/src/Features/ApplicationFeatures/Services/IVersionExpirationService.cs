/*
 * Exposes an expiration moment in UTC, which may be absent.
 */
using System;

namespace ValsaNia.Features.ApplicationFeatures.Services;

internal interface IVersionExpirationService
{
    DateTime? ExpirationDateUtc { get; }
}
