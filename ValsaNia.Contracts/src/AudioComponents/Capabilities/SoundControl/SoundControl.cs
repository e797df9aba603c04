/*
 * Immutable record for one sound control. Its range defaults to 0 to 1 with a step of 1, and
 * choice controls also carry Options and a SelectedOptionId.
 */
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

public sealed record SoundControl(
    string Id,
    string Name,
    SoundControlKind Kind,
    double Value,
    double Minimum = 0,
    double Maximum = 1,
    double Step = 1,
    string Unit = "",
    bool IsEnabled = true,
    SoundControlCommonType? CommonType = null,
    IReadOnlyList<SoundControlOption>? Options = null,
    string? SelectedOptionId = null);
