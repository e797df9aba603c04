/*
 * Records one failed operation as its description and the moment it happened.
 */
namespace ValsaNia.Contracts.Features.ErrorHandling;

public record OperationFailureRecord(
    DateTimeOffset Timestamp,
    string Description
);
