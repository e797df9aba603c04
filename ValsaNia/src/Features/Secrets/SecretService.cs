/*
 * Serializes any value to JSON, encrypts it for the current Windows user and stores it as one file
 * per name, then reads it back the same way. One static lock covers every read and write across
 * all instances.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValsaNia.Contracts.Features.Secrets;

namespace ValsaNia.Features.Secrets;

/// <summary>
/// Stores secrets (e.g. auth tokens) on disk in
/// <c>%LOCALAPPDATA%\ValsaNia</c>,
/// protected with Windows DPAPI (<see cref="DataProtectionScope.CurrentUser"/>).
/// </summary>
internal class SecretService : ISecretService
{
    private static readonly Lock _lockObj = new();

    /// <summary>
    /// For the name "token" this yields LocalApplicationData\ValsaNia\token.dat; the name is used
    /// as given in the file name.
    /// </summary>
    private static string GetFilePath(string name)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "ValsaNia", $"{name}.dat");
    }

    public void Set<T>(string name, T value)
    {
        lock (_lockObj)
        {
            var json = JsonSerializer.Serialize(value);
            var path = GetFilePath(name);

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

            // Write to a temp file, then swap it in. This avoids
            // partial/corrupt secret files on crash.
            var tempPath = path + ".tmp";
            File.WriteAllBytes(tempPath, encrypted);
            File.Move(tempPath, path, overwrite: true);
        }
    }

    public T? Get<T>(string name)
    {
        lock (_lockObj)
        {
            var path = GetFilePath(name);
            if (!File.Exists(path))
                return default;

            var encrypted = File.ReadAllBytes(path);
            // Decryption succeeds only for the same Windows user account; a failure here or in
            // deserialization propagates to the caller.
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);

            // Empty content or a serialized empty string counts as not set and returns default,
            // the same as a missing file.
            if (string.IsNullOrEmpty(json) || json == "\"\"")
                return default;

            return JsonSerializer.Deserialize<T>(json);
        }
    }
}
