namespace ValsaNia.HeosPlugin.Features.HeosSupport
{
    /// <summary>
    /// Marker for the HEOS feature (HeosSupport); the WPF host's EntitlementService gates on it.
    /// </summary>
    public interface IHeosSupport
    {
    }
}
