/*
 * Reports facts about the build environment. The development-environment flag is fixed to false.
 * The beta-or-alpha flag is recomputed on every read by checking whether the display version text
 * contains "beta" or "alpha" in any letter case.
 */
using System;
using System.Linq;
using ValsaNia.Features.VersionManagement;

namespace ValsaNia.Features.DevelopmentTools.Services
{
    /// <summary>
    /// Provides information about the current development environment.
    /// </summary>
    internal class DevelopmentEnvironmentService : IDevelopmentEnvironmentService
    {
        private readonly IVersionManagementService _versionManagementService;

        public DevelopmentEnvironmentService(IVersionManagementService versionManagementService)
        {
            _versionManagementService = versionManagementService;
        }

        public bool IsRunningInDevelopmentEnvironment => false;

        public bool IsBetaOrAlphaBuild
        {
            get
            {
                var currentVersion = _versionManagementService.GetDisplayVersion();
                // For example, "2.1.0-Beta3" lowercases to "2.1.0-beta3", which contains "beta",
                // so the result is true.
                return currentVersion.ToLower().Contains("beta") || currentVersion.ToLower().Contains("alpha");
            }
        }
    }
}
