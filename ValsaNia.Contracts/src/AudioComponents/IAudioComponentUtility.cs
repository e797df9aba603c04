/*
 * Describes an invokable utility with an icon, title and action; the icon colour defaults to
 * white.
 */
using ValsaNia.Features.Settings;

namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IAudioComponentUtility<TImage> where TImage : class
{
    TImage Icon { get; }
    string Title { get; }
    Action Invoke { get; }

    IconColorType IconColorType => IconColorType.White;
}
