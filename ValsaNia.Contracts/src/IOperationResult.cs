namespace ValsaNia.Contracts.Features;

/// <summary>
/// A generic <see cref="IOperationResult" /> interface.
/// </summary>
public interface IOperationResult
{
    /// <summary>
    /// Gets a boolean value indicating whether the operation was successful or not.
    /// </summary>
    public bool IsSuccess { get; }

    /// <summary>
    /// Gets the reason why the operation has failed, or null otherwise.
    /// </summary>
    public string FailureReason { get; }
}
