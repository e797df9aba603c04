/*
 * Declares a single parameterless UpdateRegistration operation for Tidal player registration.
 */
namespace ValsaNia.TidalPlugin.Features.Tidal.Services;

public interface ITidalPlayerRegistrar
{
    void UpdateRegistration();
}
