/*
 * Notification naming a development configuration and its directory, for applying that
 * configuration; both values are read-only after construction.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.DevelopmentTools.Notifications;

public sealed class ApplyDevelopmentConfigurationNotification(string configurationName, string configurationDirectory) : INotification
{
    public string ConfigurationName { get; } = configurationName;
    public string ConfigurationDirectory { get; } = configurationDirectory;
}
