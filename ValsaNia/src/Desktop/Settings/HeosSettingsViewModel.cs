/*
 * Signs the user in to or out of the account exposed by the first active feature that implements
 * IHeosAccountSettings. Without such a feature, Status asks for activation and both commands stay
 * disabled. Each operation gets its own timeout, linked to a lifetime token that Dispose cancels,
 * and the password is cleared after every attempt and on dispose.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Ecosystems;

namespace ValsaNia.Desktop.Settings;

/// <summary>Activation-gated HEOS account management.</summary>
internal sealed class HeosSettingsViewModel : SettingsViewModel, IDisposable
{
    private readonly IFeatureManager features;
    private readonly CancellationTokenSource lifetime = new();
    private string email = "";
    private string password = "";

    public HeosSettingsViewModel(IFeatureManager features)
    {
        this.features = features;
        // Sign-in needs an account, an email that is not blank after trimming, and a non-empty
        // password.
        SignIn = Command(SignInAsync, () => Account is not null && Email.Trim().Length > 0 && Password.Length > 0);
        SignOut = Command(SignOutAsync, () => Account?.AccountName is not null);
        Refresh();
    }

    /// <summary>
    /// Looked up on every access, so a change in activation shows after Refresh.
    /// </summary>
    private IHeosAccountSettings? Account => features.GetAllActiveFeatures().OfType<IHeosAccountSettings>().FirstOrDefault();

    public string Status => Account is not { } account
        ? "Activate your HiFi Control licence to use HEOS."
        : account.AccountName is { Length: > 0 } name ? "HEOS account: " + name : "No HEOS account saved.";

    public string Email
    {
        get => email;
        set { if (Set(ref email, value)) RefreshCommands(); }
    }

    public string Password
    {
        get => password;
        set { if (Set(ref password, value)) RefreshCommands(); }
    }

    public ICommand SignIn { get; }
    public ICommand SignOut { get; }

    private async Task SignInAsync()
    {
        if (Account is not { } account) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(System.TimeSpan.FromSeconds(30));
        // The string that the account returns becomes the message. The finally block clears the
        // password and refreshes even when the call throws, and the exception still reaches the
        // command.
        try { Message = await account.SignInAsync(Email.Trim(), Password, timeout.Token); }
        finally { Password = ""; Refresh(); }
    }

    private async Task SignOutAsync()
    {
        if (Account is not { } account) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(System.TimeSpan.FromSeconds(20));
        // Both fields are cleared after sign-out, whether or not it succeeds.
        try { await account.SignOutAsync(timeout.Token); Message = "Signed out."; }
        finally { Email = ""; Password = ""; Refresh(); }
    }

    public void Refresh()
    {
        Changed(nameof(Status));
        RefreshCommands();
    }

    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
        Password = "";
    }
}
