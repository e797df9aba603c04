namespace ValsaNia.Contracts.Features.Secrets;

/// <summary>
/// Persists secrets (e.g. auth-provider credentials) with OS-level encryption where
/// available; values are decrypted transparently by Get.
/// </summary>
public interface ISecretService
{
    /// <summary>
    /// The name is the lookup key; Get&lt;T&gt; must use the same T that Set&lt;T&gt; stored.
    /// </summary>
    void Set<T>(string name, T value);
    T Get<T>(string name);
}
