/*
 * Category names, as string constants, for grouping scene actions.
 */
namespace ValsaNia.Contracts.Features.Scenes;

public static class SceneActionCategories
{
    public const string General = "General";
    public const string Amplifier = "Amplifier";
    public const string MusicPlayer = "Music Player";
}
