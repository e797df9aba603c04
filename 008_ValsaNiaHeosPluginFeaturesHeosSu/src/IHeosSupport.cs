namespace ValsaNia.HeosPlugin.Features.HeosSupport
{
    /// <summary>
    /// Marker for the HEOS feature; HeosSupport is its only implementation.
    /// </summary>
    internal interface IHeosSupport
    {
    }
}
