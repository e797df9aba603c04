/*
 * Records one failed scene action: its display name, its description and the exception it threw.
 */
using System;

namespace ValsaNia.Contracts.Features.Scenes;

public class SceneActionError
{
    public SceneActionError(string actionDisplayName, string actionDescription, Exception exception)
    {
        ActionDisplayName = actionDisplayName;
        ActionDescription = actionDescription;
        Exception = exception;
    }

    public string ActionDisplayName { get; }
    public string ActionDescription { get; }
    public Exception Exception { get; }

    /// <summary>
    /// Reads straight through to the wrapped exception, so a null exception makes this property
    /// throw.
    /// </summary>
    public string Message => Exception.Message;
}
