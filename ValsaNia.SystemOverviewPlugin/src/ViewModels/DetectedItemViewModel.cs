/*
 * Wraps one discovery for the wizard's selection list, built from either an audio component
 * registration or a network node. Only the matching one of AudioComponentRegistration and
 * ManualNode is set, and IsAudioComponent reports which, so the adding step can split selected
 * items into the two lists.
 */
using System;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public sealed class DetectedItemViewModel : BaseViewModel
{
    /// <summary>
    /// Items start selected, so confirming without changes adds every discovery.
    /// </summary>
    private bool _isSelected = true;

    internal DetectedItemViewModel(AudioComponentRegistration registration)
    {
        AudioComponentRegistration = registration;
        DisplayName = registration.DisplayName;

        var isPlayer = registration.ComponentTypes.Contains(AudioComponentType.Player);
        var isAmplifier = registration.ComponentTypes.Contains(AudioComponentType.Amplifier);
        // Both types give the combined label, one type gives its own label, and neither gives
        // "Audio Component".
        var category = isPlayer && isAmplifier
            ? "Music Player & Amplifier"
            : isPlayer
                ? "Music Player"
                : isAmplifier
                    ? "Amplifier"
                    : "Audio Component";
        // Trim lets a blank brand and model collapse to an empty detail, so SubText is then just
        // the category; an empty brand with model "X" gives "X".
        var detail = $"{registration.BrandName} {registration.ModelName}".Trim();

        SubText = string.IsNullOrWhiteSpace(detail) ? category : $"{category} · {detail}";
        TypeIcon = isPlayer ? "\uEB50" : "\uE7F8";
    }

    internal DetectedItemViewModel(ManualNodeModel node)
    {
        ManualNode = node;
        DisplayName = node.DisplayName;
        SubText = node.Type.DisplayName;
        TypeIcon = "\uE968";
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public string DisplayName { get; }

    public string SubText { get; }

    public string TypeIcon { get; }

    public AudioComponentRegistration? AudioComponentRegistration { get; }

    public ManualNodeModel? ManualNode { get; }

    public bool IsAudioComponent => AudioComponentRegistration is not null;
}
