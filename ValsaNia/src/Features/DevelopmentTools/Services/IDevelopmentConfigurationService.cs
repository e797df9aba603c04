/*
 * Lists, creates and applies named development configurations kept under a configurations
 * directory.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValsaNia.Features.DevelopmentTools.Services;

internal interface IDevelopmentConfigurationService
{
    string ConfigurationsDirectory { get; }

    IReadOnlyList<string> GetConfigurationNames();

    Task CreateAsync(string name);

    Task ApplyAsync(string name);
}
