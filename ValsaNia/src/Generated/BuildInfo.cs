/*
 * Exposes the build date as a compile-time constant string.
 */
namespace ValsaNia.Generated
{
    internal static class BuildInfo
    {
        public const string BuildDate = "2026-11-28";
    }
}
