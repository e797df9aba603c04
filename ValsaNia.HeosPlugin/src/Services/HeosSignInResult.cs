namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

/// <summary>
/// Outcome of <see cref="HeosSignInCoordinator.SignInAsync"/> — whether any reachable
/// HEOS device accepted the credentials and how many were tried in the process.
/// </summary>
/// <param name="AttemptedCount">How many distinct hostnames were tried before stopping.</param>
/// <param name="SucceededCount">1 if any device confirmed the sign-in, 0 otherwise.</param>
public readonly record struct HeosSignInResult(int AttemptedCount, int SucceededCount)
{
    /// <summary>True when no HEOS device was tried.</summary>
    public bool NoDevicesAvailable => AttemptedCount == 0;

    /// <summary>True when at least one device accepted the credentials.</summary>
    public bool AnySucceeded => SucceededCount > 0;
}
