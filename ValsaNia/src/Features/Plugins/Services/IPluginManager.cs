/*
 * Contract for loading plugins asynchronously while reporting status text through a callback.
 */
using ValsaNia.Features.Plugins.Types;

namespace ValsaNia.Features.Plugins.Services
{
    internal interface IPluginManager
    {
        Task LoadPlugins(Func<string, Task> statusUpdateCallback);
	}
}
