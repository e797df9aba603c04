namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services
{
    /// <summary>
    /// The HEOS account saved under the "HeosAccount" secret by HeosAccountService.
    /// </summary>
    public class HeosCredentials
    {
        public string Username { get; set; } = "";

        public string Password { get; set; } = "";
    }
}
