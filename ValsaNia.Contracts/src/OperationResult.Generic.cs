/*
 * Wraps an operation outcome: Success stores the value, while Failure stores a reason and leaves
 * Value as the type's default.
 */
namespace ValsaNia.Contracts.Features;

public sealed record OperationResult<TValue>(bool IsSuccess, TValue Value, string? FailureReason = null) : IOperationResult
{
    public static OperationResult<TValue> Success(TValue value) => new(true, value);
    public static OperationResult<TValue> Failure(string reason) => new(false, default!, reason);
}
