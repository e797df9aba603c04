/*
 * Maps a license's store, product and variant IDs to a paid license type name, using separate test
 * and live catalogues. The same code defines the errors, validation result, stored license record
 * and verification result used around that lookup. Catalogue entries are checked when a catalogue
 * is built. Resolve throws InvalidLicenseKeyError for any license whose IDs are missing or not
 * listed.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValsaNia.Contracts.Features.Licensing;

namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

internal class LemonSqueezyError : Exception
{
    /// <summary>
    /// A null message falls back to "unknown error", so this constructor never leaves the exception
    /// text null.
    /// </summary>
    public LemonSqueezyError(string message) : base(message ?? "unknown error")
    {
    }
}

internal class InvalidLicenseKeyError : LemonSqueezyError
{
    public InvalidLicenseKeyError(string message) : base(message)
    {
    }
}

internal sealed record LemonSqueezyKnownVariant(int StoreId, int ProductId, int VariantId, string LicenseType);

internal sealed class LemonSqueezyLicenseCatalogue
{
    internal LemonSqueezyLicenseCatalogue(
        IEnumerable<LemonSqueezyKnownVariant> testVariants,
        IEnumerable<LemonSqueezyKnownVariant> liveVariants)
    {
        _test = Index(testVariants);
        _live = Index(liveVariants);
        // Builds both indexes first, then rejects any (StoreId, VariantId) pair present in both,
        // so a key can resolve in at most one mode.
        if (_test.Keys.Any(_live.ContainsKey))
        {
            throw new ArgumentException("Test and Live catalogues must not share a store and variant ID.");
        }
    }

    internal string Resolve(LemonSqueezyMeta? meta, LemonSqueezyCatalogueMode mode)
    {
        if (meta is null || meta.StoreId <= 0 || meta.ProductId <= 0 || meta.VariantId <= 0)
        {
            throw new InvalidLicenseKeyError("License product information is missing.");
        }

        // Any mode other than Live selects the test catalogue.
        var catalogue = mode == LemonSqueezyCatalogueMode.Live ? _live : _test;
        // The lookup is keyed on store and variant only. The product ID must also match the entry,
        // so a known variant reported under another product is rejected.
        if (!catalogue.TryGetValue((meta.StoreId, meta.VariantId), out var known) ||
            known.ProductId != meta.ProductId)
        {
            throw new InvalidLicenseKeyError("This license does not belong to a supported HiFi Control product.");
        }

        // Returns the type name string; for example, a listed Premium variant in the chosen
        // catalogue returns nameof(LicenseTypes.Premium).
        return known.LicenseType;
    }

    private static IReadOnlyDictionary<(int, int), LemonSqueezyKnownVariant> Index(
        IEnumerable<LemonSqueezyKnownVariant> variants)
    {
        var values = variants.ToArray();
        // Every entry needs IDs above zero and a license type from AllowedLicenseTypes. A
        // duplicate store and variant pair within one list makes ToDictionary throw
        // ArgumentException.
        if (values.Any(item => item.StoreId <= 0 || item.ProductId <= 0 || item.VariantId <= 0 ||
                               !AllowedLicenseTypes.Contains(item.LicenseType)))
        {
            throw new ArgumentException("Catalogue entries require positive IDs and a supported paid license type.", nameof(variants));
        }

        return values.ToDictionary(item => (item.StoreId, item.VariantId));
    }

    private readonly IReadOnlyDictionary<(int StoreId, int VariantId), LemonSqueezyKnownVariant> _test;
    private readonly IReadOnlyDictionary<(int StoreId, int VariantId), LemonSqueezyKnownVariant> _live;
    private static readonly HashSet<string> AllowedLicenseTypes =
        [nameof(LicenseTypes.Essentials), nameof(LicenseTypes.Standard), nameof(LicenseTypes.Premium), nameof(LicenseTypes.Perpetual)];

    /// <summary>
    /// The constructor validates this catalogue when the static property is initialized. An invalid
    /// entry would surface wrapped in a TypeInitializationException.
    /// </summary>
    internal static LemonSqueezyLicenseCatalogue ValsaNia { get; } = new(
        [
            new(284134, 804854, 1401706, nameof(LicenseTypes.Essentials)),
            new(284134, 804854, 1269220, nameof(LicenseTypes.Standard)),
            new(284134, 804854, 1305356, nameof(LicenseTypes.Premium)),
            new(284134, 804854, 1305358, nameof(LicenseTypes.Perpetual)),
        ],
        [
            new(284134, 902273, 1419388, nameof(LicenseTypes.Essentials)),
            new(284134, 902273, 1419389, nameof(LicenseTypes.Standard)),
            new(284134, 902273, 1419390, nameof(LicenseTypes.Premium)),
            new(284134, 902273, 1419391, nameof(LicenseTypes.Perpetual)),
        ]);
}

internal class LemonSqueezyLicenseKeyValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public LemonSqueezyLicenseRecord? LicenseRecord { get; set; }
    public string? LicenseDisplayName { get; set; }
    public string? LicensedTo { get; set; }
    public int? ActivationLimit { get; set; }
    public int? ActivationUsage { get; set; }
    /// <summary>
    /// Null unless both limit and usage are known; for example, a limit of 5 with 2 used gives 3.
    /// </summary>
    public int? ActivationsRemaining => ActivationLimit is not null && ActivationUsage is not null
        ? ActivationLimit - ActivationUsage
        : null;
}

internal class LemonSqueezyLicenseRecord
{
    public required string LicenseKey { get; init; }
    public DateTime ExpirationDateUtc { get; init; }
    public string? LicenseType { get; init; }
    public string? LicensedTo { get; init; }
    public DateTime LastValidatedAtUtc { get; init; }
    public string? InstanceId { get; init; }
    public int? StoreId { get; init; }
    public int? ProductId { get; init; }
    public int? VariantId { get; init; }
}

internal class LemonSqueezyLicenseVerificationResult
{
    public required bool IsValid { get; init; }
    public required License? License { get; init; }
    public string? ErrorMessage { get; init; }
    public bool OfflineMode { get; init; }
}
