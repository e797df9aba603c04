using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// Represents one discovered item during an auto-detect scan.
/// Wraps an <see cref="AudioComponentRegistration"/> for audio components or a
/// <see cref="ManualNodeModel"/> for generic network nodes (Switch, Router, WiFi).
/// </summary>
public sealed class DetectedItemViewModel : OverviewViewModel
{
    internal DetectedItemViewModel(AudioComponentRegistration registration)
    {
        AudioComponentRegistration = registration;
        DisplayName = registration.DisplayName;

        var isStreamer     = registration.ComponentTypes.Contains(AudioComponentType.MusicPlayer);
        var isAmplifier    = registration.ComponentTypes.Contains(AudioComponentType.Amplifier);
        // A device tagged as both music player and amplifier gets the combined label; a device
        // with neither role gets the generic one.
        var roleText       = isStreamer && isAmplifier ? "Music Player & Amplifier"
                           : isStreamer  ? "Music Player"
                           : isAmplifier ? "Amplifier"
                           : "Audio Component";

        // Trim removes the stray space when brand or model is empty, so blank brand data leaves
        // only the role text.
        var brand = $"{registration.BrandName} {registration.ModelName}".Trim();
        SubText = string.IsNullOrWhiteSpace(brand) ? roleText : $"{roleText} · {brand}";

        // Any device with the music player role gets the music glyph, including combined player
        // and amplifier devices.
        TypeIcon = isStreamer ? "\uEB50" : "\uE7F8"; // Music / Speaker
    }

    internal DetectedItemViewModel(ManualNodeModel node)
    {
        ManualNode  = node;
        DisplayName = node.DisplayName;
        SubText     = node.Type.DisplayName;
        TypeIcon    = "\uE968";
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
    /// <summary>
    /// Starts true, so every detected item is preselected and added unless the user deselects it.
    /// </summary>
    private bool _isSelected = true;

    public string DisplayName { get; }
    public string SubText     { get; }
    public string TypeIcon    { get; }

    /// <summary>Non-null for detected audio components.</summary>
    public AudioComponentRegistration? AudioComponentRegistration { get; }

    /// <summary>Non-null for detected generic network nodes (Switch, Router, WiFi).</summary>
    public ManualNodeModel? ManualNode { get; }

    public bool IsAudioComponent => AudioComponentRegistration is not null;
}
