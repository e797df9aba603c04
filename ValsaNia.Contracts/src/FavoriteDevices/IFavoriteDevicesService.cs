using System;

namespace ValsaNia.Contracts.Features.FavoriteDevices;

public interface IFavoriteDevicesService
{
    event EventHandler FavoriteDevicesChanged;

    FavoriteDevice[] GetFavoriteDevices();
    /// <summary>
    /// Runs the add-interceptors before persisting, so a licensing cap can block it. Re-keying an
    /// already approved device must go through ReplaceFavoriteDevice instead.
    /// </summary>
    System.Threading.Tasks.Task AddFavoriteDevice(FavoriteDevice device);

    /// <summary>
    /// Atomically swaps the favorite identified by <paramref name="previousId"/> for
    /// <paramref name="replacement"/> (a host/IP change keeps the same ComponentId, so normally
    /// the two are equal), running only the non-interceptable re-key work. Used when the
    /// add-interceptor approved an additional device (e.g. licensing Replace): routing the
    /// re-key through <see cref="AddFavoriteDevice"/> would abort it on the licensing cap it just
    /// approved, and routing it through remove+add would lose the name if the add then failed.
    /// No-op if <paramref name="previousId"/> is already gone.
    /// </summary>
    System.Threading.Tasks.Task ReplaceFavoriteDevice(string previousId, FavoriteDevice replacement);

    /// <summary>
    /// Synchronous and outside the add path, so it is not gated by interceptors.
    /// </summary>
    void UpdateFavoriteDevice(FavoriteDevice device);

    /// <summary>Removes a favorite device and disposes its amplifier and optional previous amplifier.</summary>
    System.Threading.Tasks.Task RemoveFavoriteDevice(string id);
}
