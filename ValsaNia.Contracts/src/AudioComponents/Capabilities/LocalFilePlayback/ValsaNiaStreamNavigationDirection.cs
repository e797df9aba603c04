/*
 * Stream navigation direction, valued -1 and +1 so it can offset a track index.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public enum ValsaNiaStreamNavigationDirection
{
    Previous = -1,
    Next = 1
}
