/*
 * Outcome of running a scene, carrying the errors from its actions; HasErrors is true when at
 * least one exists.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Scenes;

public class SceneExecutionResult
{
    public SceneExecutionResult(IReadOnlyList<SceneActionError> errors)
    {
        Errors = errors;
    }

    public IReadOnlyList<SceneActionError> Errors { get; }
    public bool HasErrors => Errors.Count > 0;

    /// <summary>
    /// Shared instance with an empty error list, so its HasErrors is false.
    /// </summary>
    public static readonly SceneExecutionResult Success
        = new SceneExecutionResult(Array.Empty<SceneActionError>());
}
