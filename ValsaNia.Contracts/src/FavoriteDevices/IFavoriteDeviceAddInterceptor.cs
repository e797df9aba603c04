using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.FavoriteDevices;

/// <summary>
/// Optional hook that runs just before a favorite device is added, allowing a plugin to gate
/// or extend the add flow (e.g. a licensing plugin can enforce a per-license device limit).
/// The host app stays ignorant of any specific device-licensing plugin — without one registered
/// no interceptors are present and adds always proceed.
/// </summary>
public interface IFavoriteDeviceAddInterceptor
{
    /// <summary>
    /// Called before <paramref name="candidate"/> is persisted.
    /// Return <c>true</c> to block the add (a plugin is expected to have shown its own prompt),
    /// or <c>false</c> to let the add proceed.
    /// </summary>
    Task<bool> BeforeAddAsync(FavoriteDevice candidate, CancellationToken cancellationToken);
}
