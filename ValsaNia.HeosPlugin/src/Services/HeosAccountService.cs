using ValsaNia.Contracts.Features.Secrets;
using System;
using System.Text.Json;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services
{
    /// <summary>
    /// Wraps a single secret entry named "HeosAccount". Every read and write goes through the
    /// secret service, with no cached copy.
    /// </summary>
    public class HeosAccountService
    {
        private ISecretService _secretService;
        private const string SecretName = "HeosAccount";

        public HeosAccountService(ISecretService secretService)
        {
            _secretService = secretService;
        }

        public event EventHandler? CredentialsChanged;

        /// <summary>
        /// Returns the saved username/password, or null when none are stored.
        /// </summary>
        public HeosCredentials? GetCredentials()
        {
            return _secretService.Get<HeosCredentials>(SecretName);
        }

        /// <summary>
        /// True when a username has been saved.
        /// </summary>
        public bool HasCredentials()
        {
            var creds = GetCredentials();
            // A stored entry with an empty username counts as no credentials. The password is not
            // checked.
            return creds != null && !string.IsNullOrEmpty(creds.Username);
        }

        /// <summary>
        /// Saves the account credentials used for sign-in and credential checks.
        /// </summary>
        public void SaveCredentials(string username, string password)
        {
            _secretService.Set<HeosCredentials>(SecretName, new HeosCredentials
            {
                Username = username,
                Password = password
            });

            // Raised synchronously on the calling thread after the secret has been written, so
            // handlers reading GetCredentials see the new values.
            this.CredentialsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the saved account credentials.
        /// </summary>
        public void ClearCredentials()
        {
            // Writes null under the same name and raises CredentialsChanged even when nothing was
            // stored before.
            _secretService.Set<HeosCredentials>(SecretName, null);

            this.CredentialsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
