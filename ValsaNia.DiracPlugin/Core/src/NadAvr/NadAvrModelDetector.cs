using System.Text.RegularExpressions;

namespace ValsaNia.DiracPlugin.Features.Dirac.NadAvr;

internal static partial class NadAvrModelDetector
{
    // Known AVR/preamp models whose names do not follow the T-series pattern.
    private static readonly HashSet<string> KnownAvrPreampModels = new(StringComparer.OrdinalIgnoreCase)
    {
        "M15HD",
        "M17",
        "M17V2",
        "M17V3",
        "M23"
    };

    /// <summary>
    /// Whether a model string names a NAD AVR/preamp: either a T-series model (a 'T'
    /// followed by a digit, matched as a prefix after trimming surrounding whitespace)
    /// or one of the known models listed above.
    /// </summary>
    public static bool IsNadAvrModel(string? model)
    {
        // Null, empty or whitespace-only names are never treated as NAD AVRs.
        if (string.IsNullOrWhiteSpace(model))
            return false;

        model = model.Trim();
        // The regex checks only the prefix, so "T778" and "t7x" both match; other models must
        // equal a listed name exactly, ignoring case.
        return TSeriesModelRegex().IsMatch(model) || KnownAvrPreampModels.Contains(model);
    }

    [GeneratedRegex(@"^T\d", RegexOptions.IgnoreCase)]
    private static partial Regex TSeriesModelRegex();
}
