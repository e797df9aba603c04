/*
 * Immutable description of one playback device: its id, name, device type and whether it is
 * active.
 */
using System;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;

public class PlaybackDeviceInfo(string id, bool isActive, string name, PlaybackDeviceType type)
{
    public string Id { get; } = id;
    public bool IsActive { get; } = isActive;
    public string Name { get; } = name;
    public PlaybackDeviceType Type { get; } = type;
}
