/*
 * Pairs a sound control with its component and role. Key joins the component Id, component type
 * and control Id. DisplayName labels every type other than Amplifier as "Music player".
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed record SoundControlTarget(IAudioComponent Component, AudioComponentType ComponentType, SoundControl Control)
{
    public string Key => $"{Component.Id}:{ComponentType}:{Control.Id}";
    public string DisplayName => $"{Control.Name} · {Component.Brand} {Component.Model} ({(ComponentType == AudioComponentType.Amplifier ? "Amplifier" : "Music player")})";
}
