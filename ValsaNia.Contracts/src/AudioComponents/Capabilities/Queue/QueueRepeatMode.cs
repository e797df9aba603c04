/*
 * Queue repeat mode: off, repeat one track, or repeat all.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;

public enum QueueRepeatMode
{
    Off,
    One,
    All
}
