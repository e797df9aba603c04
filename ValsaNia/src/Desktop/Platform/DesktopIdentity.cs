/*
 * On construction, loads a per-installation user id and display name from the secret store, or
 * creates them if they are missing.
 */
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Secrets;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopIdentity : IUserIdentityService
{
    public DesktopIdentity(ISecretService secrets)
    {
        var savedId = secrets.Get<string>("hfc.uid");
        // A stored id that is not a GUID stops construction instead of being overwritten, so the
        // existing value stays in the store.
        if (savedId is not null && !Guid.TryParse(savedId, out _))
            throw new InvalidOperationException("The saved installation identity could not be read. It has been kept unchanged.");
        GeneratedUserId = savedId ?? Guid.NewGuid().ToString("D");
        if (savedId is null) secrets.Set("hfc.uid", GeneratedUserId);
        // The default name uses the first 8 characters of the id, for example "Listener 3f2a9c1e".
        // The name is written back on every construction.
        GeneratedUsername = secrets.Get<string>("hfc.anon_un") ?? "Listener " + GeneratedUserId[..8];
        secrets.Set("hfc.anon_un", GeneratedUsername);
    }
    public string GeneratedUserId { get; }
    public string GeneratedUsername { get; }
}
