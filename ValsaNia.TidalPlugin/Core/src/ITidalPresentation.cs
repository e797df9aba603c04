/*
 * Declares presentation hooks for registering settings and for showing or hiding a component's
 * running and connected state; the generic form adds utilities typed by an image class.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.TidalPlugin.Features.Tidal;

interface ITidalPresentation
{
    void RegisterSettings();
    void UnregisterSettings();
    void ShowConnectionState(IAudioComponent component, bool running, bool connected);
    void HideConnectionState(string componentId);
}

interface ITidalPresentation<TImage> : ITidalPresentation where TImage : class
{
    IEnumerable<IAudioComponentUtility<TImage>> GetUtilities();
}
