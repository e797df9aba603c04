/*
 * Outcome of an operation: Success carries no reason, while Failure stores the given reason.
 */
namespace ValsaNia.Contracts.Features;


public sealed record OperationResult(
    bool IsSuccess,
    string? FailureReason = null)
: IOperationResult
{
    public static OperationResult Success()
        => new(true);

    public static OperationResult Failure(string reason)
        => new(false, reason);
}
