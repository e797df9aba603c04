/*
 * Looks up favorite devices by id over the list returned by GetFavoriteDevices: a nullable find, a
 * throwing get built on that find, and an existence check.
 */
namespace ValsaNia.Contracts.Features.FavoriteDevices;

/// <summary>
/// Convenience extensions that build on the device list of
/// <see cref="IFavoriteDevicesService"/>.
/// </summary>
public static class FavoriteDevicesServiceExtensions
{
    public static FavoriteDevice? FindFavoriteDeviceById(this IFavoriteDevicesService service, string id) =>
        service.GetFavoriteDevices().FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Throws InvalidOperationException naming the id when nothing matches; with duplicate ids, the
    /// first listed device is returned.
    /// </summary>
    public static FavoriteDevice GetFavoriteDeviceById(this IFavoriteDevicesService service, string id) =>
        service.FindFavoriteDeviceById(id)
            ?? throw new InvalidOperationException($"No favorite device with id '{id}' exists.");

    public static bool HasFavoriteDeviceWithId(this IFavoriteDevicesService service, string id) =>
        service.GetFavoriteDevices().Any(d => d.Id == id);
}
