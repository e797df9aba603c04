/*
 * Builds one expiration policy from the app assembly's informational version and a fixed cutoff
 * date. It then reports whether this build has expired and gives a message with the update
 * deadline.
 */
using System.Reflection;
using ValsaNia.Features.ApplicationFeatures.Services;

namespace ValsaNia.Desktop.Platform;

internal static class DesktopBuildExpiration
{
    internal static IVersionExpirationService Policy { get; } = new VersionExpirationService(
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion,
        "2026-11-20");

    internal static bool IsExpired => new VersionExpirationChecker(Policy, TimeProvider.System).Check() == VersionExpirationResult.Expired;

    /// <summary>
    /// The deadline is converted to local time and written as the day, the full month name and the
    /// year.
    /// </summary>
    internal static string UpdateDeadline => $"Update to a newer version before {Policy.ExpirationDateUtc!.Value.ToLocalTime():d MMMM yyyy}.";
}
