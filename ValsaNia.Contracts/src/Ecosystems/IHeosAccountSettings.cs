using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Ecosystems;

/// <summary>
/// Narrow seam the shared HEOS connection surface (Settings Connections page, Amplifiers
/// empty state) uses for HEOS cloud-account operations without referencing the concrete
/// Denon plugin (which would be a cycle: the plugin references Features.Settings for its
/// Library page). The Denon plugin's <c>DenonHeosAccountService</c> implements this and is
/// resolved optionally; when absent, the account section is simply not shown for any brand.
/// </summary>
public interface IHeosAccountSettings
{
    /// <summary>Signed-in HEOS cloud account name, or empty when signed out.</summary>
    string AccountName { get; }

    /// <summary>Signs in by invoking the component's device-side SignIn(username,password);
    /// persists via the component's post-sign-in refresh and returns the account name.</summary>
    Task<string> SignInAsync(string username, string password, CancellationToken token);

    /// <summary>Invokes the device-side SignOut and clears the persisted username.</summary>
    Task SignOutAsync(CancellationToken token);
}
