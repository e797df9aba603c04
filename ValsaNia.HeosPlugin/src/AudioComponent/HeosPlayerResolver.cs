/*
 * Finds which HEOS player in a reported player list matches a configured host and model, retrying
 * because the list may not yet contain it. ResolveAsync polls the supplied list function a bounded
 * number of times with a delay between attempts. If no attempt matches, it throws an exception
 * whose message lists the players last seen. FindMatch checks address first, then a unique
 * normalized model, then a unique normalized name, and finally accepts a lone player. The attempt
 * count, the delay and the delay function are parameters, so callers can change the pacing.
 */
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal static class HeosPlayerResolver
{
    /// <summary>
    /// With the defaults there are up to 20 queries spaced 500 ms apart, which means about 9.5
    /// seconds of waiting before giving up.
    /// </summary>
    internal const int DefaultMaximumAttempts = 20;
    internal static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(500);

    public static async Task<HeosPlayer> ResolveAsync(
        Func<CancellationToken, Task<IReadOnlyList<HeosPlayer>>> getPlayers,
        string hostname,
        string model,
        CancellationToken cancellationToken,
        int maximumAttempts = DefaultMaximumAttempts,
        TimeSpan? retryDelay = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        ArgumentNullException.ThrowIfNull(getPlayers);
        // At least one attempt is required, so zero or a negative count throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumAttempts, 1);
        delayAsync ??= Task.Delay;

        var delay = retryDelay ?? DefaultRetryDelay;
        IReadOnlyList<HeosPlayer> lastPlayers = Array.Empty<HeosPlayer>();

        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The list is kept so the failure message can show what the device last reported.
            lastPlayers = await getPlayers(cancellationToken).ConfigureAwait(false);
            var match = FindMatch(lastPlayers, hostname, model);
            if (match != null)
            {
                return match;
            }

            // There is no delay after the final attempt, so 20 attempts wait only 19 times.
            if (attempt < maximumAttempts)
            {
                await delayAsync(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        // Each player is rendered with its name, model, address and player id, and "none" is used
        // when the last list was empty.
        var observed = lastPlayers.Count == 0
            ? "none"
            : string.Join(", ", lastPlayers.Select(player =>
                $"'{player.Name}' ({player.Model}, {player.IpAddress}, pid={player.PlayerId})"));
        throw new InvalidOperationException(
            $"Unable to identify HEOS player for host '{hostname}' and model '{model}'. " +
            $"Last reported players: {observed}.");
    }

    internal static HeosPlayer? FindMatch(IReadOnlyList<HeosPlayer> players, string hostname, string model)
    {
        if (players.Count == 0)
        {
            return null;
        }

        // An address match wins even if the model differs, and the first such player is taken.
        var addressMatch = players.FirstOrDefault(player => AddressesEqual(player.IpAddress, hostname));
        if (addressMatch != null)
        {
            return addressMatch;
        }

        var expectedModel = NormalizeModel(model);
        // A blank model, or one that is only a brand prefix, normalizes to empty and skips model
        // and name matching.
        if (expectedModel.Length > 0)
        {
            var modelMatches = players.Where(player => NormalizeModel(player.Model) == expectedModel).ToArray();
            // More than one model match counts as ambiguous and falls through instead of being
            // guessed.
            if (modelMatches.Length == 1)
            {
                return modelMatches[0];
            }

            // Names are compared with the same normalization as models.
            var nameMatches = players.Where(player => NormalizeModel(player.Name) == expectedModel).ToArray();
            if (nameMatches.Length == 1)
            {
                return nameMatches[0];
            }
        }

        // With a single player and no other match, that player is assumed.
        return players.Count == 1 ? players[0] : null;
    }

    private static bool AddressesEqual(string playerAddress, string hostname)
    {
        // Surrounding whitespace, enclosing brackets and a trailing dot are stripped, so
        // "[fe80::1]" equals "fe80::1" and "host.local." equals "host.local".
        static string NormalizeAddress(string value) =>
            value.Trim().Trim('[', ']').TrimEnd('.');

        return !string.IsNullOrWhiteSpace(playerAddress) &&
               !string.IsNullOrWhiteSpace(hostname) &&
               string.Equals(NormalizeAddress(playerAddress), NormalizeAddress(hostname), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeModel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return String.Empty;
        }

        // Everything from the first parenthesis onward is dropped, so "Denon Home 150 (Kitchen)"
        // becomes "denonhome150" and then "home150".
        var endOfBaseName = value.IndexOf('(');
        if (endOfBaseName >= 0)
        {
            value = value[..endOfBaseName];
        }

        var normalized = new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // Only the first brand prefix that matches is removed. For example, "HEOS 1" becomes "1".
        foreach (var prefix in new[] { "marantz", "denon", "heos" })
        {
            if (normalized.StartsWith(prefix, StringComparison.Ordinal))
            {
                normalized = normalized[prefix.Length..];
                break;
            }
        }

        return normalized;
    }
}
