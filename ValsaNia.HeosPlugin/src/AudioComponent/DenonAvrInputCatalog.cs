/*
 * Provides a fixed, ordered list of receiver source IDs paired with display labels. It is exposed
 * as an IReadOnlyList, so callers can read and enumerate it but not change it.
 */
using System.Collections.Generic;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// Curated catalogue of standard Denon/Marantz source IDs and their human-readable labels.
/// </summary>
internal static class DenonAvrInputCatalog
{
    /// <summary>
    /// Each ID appears once and is upper-case. A label may equal its ID, as for CD and HDMI, or
    /// differ from it, as BD is shown as Blu-ray.
    /// </summary>
    public static readonly IReadOnlyList<(string SourceId, string Label)> Entries =
    [
        ("PHONO",    "Phono"),
        ("CD",       "CD"),
        ("TUNER",    "Tuner"),
        ("DVD",      "DVD"),
        ("BD",       "Blu-ray"),
        ("TV",       "TV"),
        ("SAT/CBL",  "SAT/CBL"),
        ("MPLAY",    "Media Player"),
        ("GAME",     "Game"),
        ("AUX1",     "AUX 1"),
        ("AUX2",     "AUX 2"),
        ("HDMI",     "HDMI"),
        ("COAXIAL",  "Coaxial"),
        ("OPTICAL",  "Optical"),
        ("NET",      "Network"),
        ("HEOS",     "HEOS Music"),
        ("BT",       "Bluetooth"),
    ];
}
