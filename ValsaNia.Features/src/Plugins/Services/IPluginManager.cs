/*
 * Loads plugins asynchronously, awaiting a callback with status text as it goes.
 */
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Plugins.Services;
interface IPluginManager
{
    Task LoadPlugins(Func<string, Task> statusUpdateCallback);
}
