namespace ValsaNia.HeosClient.Commands;

/// <summary>
/// HEOS <c>result</c> field, which is carried on every event message and
/// inside the envelope of a command response.
/// </summary>
public enum HeosResult
{
    /// <summary>Operation completed successfully.</summary>
    Success,
    /// <summary>Operation failed. Inspect the associated status code and message.</summary>
    Fail
}
