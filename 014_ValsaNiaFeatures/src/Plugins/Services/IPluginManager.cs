using ValsaNia.Infrastructure.Configuration;
using ValsaNia.Infrastructure.Plugins.Services;
using ValsaNia.Infrastructure.Services;
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Features.Plugins.StandardPlugins;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Plugins.Services;
interface IPluginManager
{
    /// <summary>
    /// The callback receives progress text and is awaited.
    /// </summary>
    Task LoadPlugins(Func<string, Task> statusUpdateCallback);
}
