/*
 * Immutable id and display name pair for one entry in SoundControl.Options.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

public sealed record SoundControlOption(string Id, string Name);
