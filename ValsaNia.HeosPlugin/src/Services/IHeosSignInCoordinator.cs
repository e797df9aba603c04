/*
 * Asynchronous, cancellable contract for signing in with a username and password, and for signing
 * out everything connected.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

public interface IHeosSignInCoordinator
{
    /// <summary>
    /// Gives back the outcome as a HeosSignInResult, not a bare task.
    /// </summary>
    Task<HeosSignInResult> SignInAsync(string username, string password, CancellationToken cancellationToken);
    Task SignOutAllConnectedAsync(CancellationToken cancellationToken);
}
