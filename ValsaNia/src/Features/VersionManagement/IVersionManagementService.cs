/*
 * Declares queries for the current version and display versions, and an asynchronous update check.
 */
using System.Threading.Tasks;
using ValsaNia.Features.ApplicationUpdates.Services;

namespace ValsaNia.Features.VersionManagement;

public interface IVersionManagementService
{
    string GetCurrentVersion();
    string GetDisplayVersion(string version = null);
    Task<UpdateCheckResult> CheckForUpdatesAsync();
}
