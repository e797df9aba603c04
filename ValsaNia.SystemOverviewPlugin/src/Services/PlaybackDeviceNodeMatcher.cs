/*
 * Maps an OS playback device to a canvas node by comparing normalized names, trying the strongest
 * rule first. Passive nodes are never candidates. An exact device or model name match wins; next,
 * a computer-type device whose name is the local machine name, "THISPC" or "THISCOMPUTER" maps to
 * the local computer node; last, the best partial substring match. The result is null when the
 * name normalizes to empty or nothing matches.
 */
using System.Text;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

/// <summary>
/// Resolves OS audio output rows to canvas nodes.
/// </summary>
internal static class PlaybackDeviceNodeMatcher
{
    public static DeviceNodeViewModel? FindTarget(
        PlaybackDeviceInfo playbackDevice,
        IEnumerable<DeviceNodeViewModel> nodes,
        DeviceNodeViewModel? localComputer)
    {
        var canvasNodes = nodes.Where(n => !n.IsPassive).ToList();
        var targetName = Normalize(playbackDevice.Name);
        if (targetName.Length == 0)
        {
            return null;
        }

        // When several nodes match exactly, the first in the sequence's order wins.
        var exact = canvasNodes.FirstOrDefault(n =>
            Normalize(n.DeviceName) == targetName || Normalize(n.ModelName) == targetName);
        if (exact is not null)
        {
            return exact;
        }

        if (playbackDevice.Type == PlaybackDeviceType.Computer && localComputer is not null)
        {
            var machine = Normalize(Environment.MachineName);
            // These literals are already in normalized form, so "This PC" or "this-pc" both arrive
            // here as "THISPC".
            if (targetName == machine || targetName == "THISPC" || targetName == "THISCOMPUTER")
            {
                return localComputer;
            }
        }

        // The OS name may only partly match a node's device or model name.
        var partialMatches = canvasNodes
            .Select(node => new
            {
                Node = node,
                Score = Math.Max(
                    PartialMatchScore(targetName, Normalize(node.DeviceName)),
                    PartialMatchScore(targetName, Normalize(node.ModelName))),
            })
            .Where(match => match.Score > 0)
            .OrderByDescending(match => match.Score)
            .ToList();

        // OrderByDescending is a stable sort, so nodes with equal scores keep their original order
        // and the earliest one wins.
        return partialMatches.FirstOrDefault()?.Node;
    }

    /// <summary>
    /// Scores a containment match by the shorter length: target "LIVINGROOMSPEAKER" and candidate
    /// "LIVINGROOM" score 10. Strings under four characters score 0, so short names can't match
    /// almost anything.
    /// </summary>
    private static int PartialMatchScore(string target, string candidate)
    {
        if (target.Length < 4 || candidate.Length < 4)
        {
            return 0;
        }

        if (!target.Contains(candidate, StringComparison.Ordinal)
            && !candidate.Contains(target, StringComparison.Ordinal))
        {
            return 0;
        }

        return Math.Min(target.Length, candidate.Length);
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // Non-alphanumeric characters are dropped and the rest uppercased: "Living Room-2"
                // becomes "LIVINGROOM2".
                builder.Append(char.ToUpperInvariant(ch));
            }
        }

        return builder.ToString();
    }
}
