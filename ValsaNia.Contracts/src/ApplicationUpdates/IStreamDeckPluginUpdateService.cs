/*
 * Checks for plugin updates against the installed version string, returning per-channel versions
 * and availability.
 */
namespace ValsaNia.Contracts.Features.ApplicationUpdates;

public interface IStreamDeckPluginUpdateService
{
    Task<StreamDeckPluginUpdateCheckResult> CheckForUpdatesAsync(string installedVersion);
}
