namespace ValsaNia.Contracts.Features.Secrets;

/// <summary>
/// Represents failures that occur while interacting with secure secret storage.
/// </summary>
public sealed class SecretStorageException : Exception
{
    /// <summary>
    /// Only a message constructor exists, so callers cannot attach an inner exception.
    /// </summary>
    public SecretStorageException(string message)
        : base(message) { }
}
