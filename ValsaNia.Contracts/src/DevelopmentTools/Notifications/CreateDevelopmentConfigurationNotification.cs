/*
 * Notification naming a development configuration and the directory to create it in; both values
 * are read-only after construction.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.DevelopmentTools.Notifications;

public sealed class CreateDevelopmentConfigurationNotification(string configurationName, string configurationDirectory) : INotification
{
    public string ConfigurationName { get; } = configurationName;
    public string ConfigurationDirectory { get; } = configurationDirectory;
}
