/*
 * Shortens text in the middle so that it fits a TextBlock's width. Setting the attached FullText
 * property hooks the block's SizeChanged event and schedules an update, which measures candidates
 * with the block's font and writes the chosen one to Text. MiddleEllipsisFormatter drops whole
 * middle segments from path-like text, or else drops characters around a binary-searched split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace ValsaNia.Mac.Controls.General;

public sealed class MiddleEllipsis : AvaloniaObject
{
    public static readonly AttachedProperty<string> FullTextProperty =
        AvaloniaProperty.RegisterAttached<MiddleEllipsis, TextBlock, string>("FullText", string.Empty);

    static MiddleEllipsis()
    {
        FullTextProperty.Changed.AddClassHandler<TextBlock>((text, _) =>
        {
            // Removing the handler before adding it keeps one handler per TextBlock, however often
            // FullText changes.
            text.SizeChanged -= OnSizeChanged;
            text.SizeChanged += OnSizeChanged;
            // Posting at Loaded priority lets layout run first, so Bounds holds a real width when
            // Update reads it.
            Dispatcher.UIThread.Post(() => Update(text), DispatcherPriority.Loaded);
        });
    }

    public static string GetFullText(AvaloniaObject element) => element.GetValue(FullTextProperty);
    public static void SetFullText(AvaloniaObject element, string value) => element.SetValue(FullTextProperty, value);

    private static void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is TextBlock text) Update(text);
    }

    private static void Update(TextBlock text)
    {
        // Before the first layout Bounds is zero, so MaxWidth stands in; its default is infinity,
        // which makes TrimToWidth return the full text.
        var width = text.Bounds.Width > 0 ? text.Bounds.Width : text.MaxWidth;
        var typeface = new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch);
        text.SetCurrentValue(TextBlock.TextProperty,
            MiddleEllipsisFormatter.TrimToWidth(GetFullText(text), width,
                candidate => new FormattedText(candidate, CultureInfo.CurrentUICulture, text.FlowDirection, typeface,
                    text.FontSize, text.Foreground).Width));
    }
}

internal static class MiddleEllipsisFormatter
{
    private const string Ellipsis = "...";

    internal static string TrimToWidth(string text, double maximumWidth, Func<string, double> measureWidth)
    {
        if (string.IsNullOrEmpty(text) || double.IsInfinity(maximumWidth) || measureWidth(text) <= maximumWidth) return text;
        if (maximumWidth <= 0 || measureWidth(Ellipsis) > maximumWidth) return string.Empty;
        if (TryTrimPathToWidth(text, maximumWidth, measureWidth) is { } trimmedPath) return trimmedPath;

        // A binary search finds the largest number of kept characters whose candidate fits, from
        // min(2, length) up to length − 1, assuming that keeping more characters measures wider;
        // if none fits, the bare ellipsis, already known to fit, is returned.
        var best = Ellipsis;
        var low = Math.Min(2, text.Length);
        var high = text.Length - 1;
        while (low <= high)
        {
            var retainedCharacters = low + ((high - low) / 2);
            var candidate = CreateCandidate(text, retainedCharacters);
            if (measureWidth(candidate) <= maximumWidth)
            {
                best = candidate;
                low = retainedCharacters + 1;
            }
            else
            {
                high = retainedCharacters - 1;
            }
        }
        return best;
    }

    /// <summary>
    /// Applies only when the text contains a separator (a backslash takes precedence) and has at
    /// least two segments after the root; returning null sends the caller to character trimming.
    /// </summary>
    private static string? TryTrimPathToWidth(string text, double maximumWidth, Func<string, double> measureWidth)
    {
        var separator = text.Contains('\\') ? '\\' : text.Contains('/') ? '/' : '\0';
        if (separator == '\0') return null;
        string root;
        try { root = Path.GetPathRoot(text) ?? string.Empty; }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { root = string.Empty; }
        var relativeSegments = text[root.Length..].Trim(separator).Split(separator, StringSplitOptions.RemoveEmptyEntries);
        if (relativeSegments.Length < 2) return null;

        var prefix = new List<string>();
        var prefixIndex = 0;
        if (string.IsNullOrEmpty(root)) { prefix.Add(relativeSegments[0]); prefixIndex = 1; }
        var suffix = new List<string> { relativeSegments[^1] };
        var suffixIndex = relativeSegments.Length - 2;
        // The shortest form keeps the root, or the first segment when there is no root, plus the
        // last segment; for example, "/Users/a/b/file.txt" with root "/" starts as
        // "/.../file.txt", and null is returned if even that is too wide.
        var best = BuildPathCandidate(root, separator, prefix, suffix);
        if (measureWidth(best) > maximumWidth) return null;

        // Each round tries one more leading segment and then one more trailing segment, keeping
        // each only if it fits, so the prefix wins when room remains for just one; the loop stops
        // when a round adds nothing or the two sides meet.
        while (prefixIndex <= suffixIndex)
        {
            var changed = false;
            var expandedPrefix = prefix.Append(relativeSegments[prefixIndex]).ToList();
            var candidate = BuildPathCandidate(root, separator, expandedPrefix, suffix);
            if (measureWidth(candidate) <= maximumWidth) { prefix = expandedPrefix; prefixIndex++; best = candidate; changed = true; }

            if (prefixIndex <= suffixIndex)
            {
                var expandedSuffix = new List<string> { relativeSegments[suffixIndex] };
                expandedSuffix.AddRange(suffix);
                candidate = BuildPathCandidate(root, separator, prefix, expandedSuffix);
                if (measureWidth(candidate) <= maximumWidth) { suffix = expandedSuffix; suffixIndex--; best = candidate; changed = true; }
            }

            if (!changed) break;
        }
        return best;
    }

    private static string BuildPathCandidate(string root, char separator,
        IReadOnlyList<string> prefixSegments, IReadOnlyList<string> suffixSegments)
    {
        var prefix = root;
        if (prefixSegments.Count > 0)
        {
            prefix += string.Join(separator, prefixSegments);
            if (!prefix.EndsWith(separator)) prefix += separator;
        }
        if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith(separator)) prefix += separator;
        return $"{prefix}{Ellipsis}{separator}{string.Join(separator, suffixSegments)}";
    }

    private static string CreateCandidate(string text, int retainedCharacters)
    {
        // The prefix gets 40% of the kept characters, rounded down but at least one, and the
        // suffix gets the rest; 10 kept gives 4 + 6, and 2 kept gives 1 + 1.
        var prefix = Math.Max(1, (int)Math.Floor(retainedCharacters * 0.4));
        var suffix = Math.Max(1, retainedCharacters - prefix);
        return string.Concat(text.AsSpan(0, prefix), Ellipsis, text.AsSpan(text.Length - suffix));
    }
}
