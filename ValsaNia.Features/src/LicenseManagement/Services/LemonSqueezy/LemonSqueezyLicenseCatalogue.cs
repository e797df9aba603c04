/*
 * Maps the store, product and variant IDs from a license's metadata to a paid license type name,
 * using separate test and live tables selected by mode. The constructor validates every entry and
 * rejects any store and variant pair present in both tables. Resolve throws InvalidLicenseKeyError
 * for missing or non-positive IDs, an unknown pair, or a product ID that does not match the entry.
 */
namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

internal sealed record LemonSqueezyKnownVariant(int StoreId, int ProductId, int VariantId, string LicenseType);

/// <summary>
/// Known local catalogue mapping store, product and variant IDs to paid license types.
/// </summary>
internal sealed class LemonSqueezyLicenseCatalogue
{
    /// <summary>
    /// Any other type name fails construction.
    /// </summary>
    private static readonly HashSet<string> AllowedLicenseTypes = ["Essentials", "Standard", "Premium", "Perpetual"];
    /// <summary>
    /// The first list is the test table and the second the live table. Their variant IDs differ, so
    /// the constructor's overlap check passes.
    /// </summary>
    internal static LemonSqueezyLicenseCatalogue ValsaNia { get; } = new LemonSqueezyLicenseCatalogue(
        [new(284134, 804854, 1401706, "Essentials"), new(284134, 804854, 1269220, "Standard"),
        new(284134, 804854, 1305356, "Premium"), new(284134, 804854, 1305358, "Perpetual")],
        [new(284134, 902273, 1419388, "Essentials"), new(284134, 902273, 1419389, "Standard"), new(284134, 902273, 1419390, "Premium"), new(284134, 902273, 1419391, "Perpetual")]);
    /// <summary>
    /// Keyed by store and variant only; Resolve checks the product ID separately.
    /// </summary>
    private readonly IReadOnlyDictionary<(int Store, int Variant), LemonSqueezyKnownVariant> _test;
    private readonly IReadOnlyDictionary<(int Store, int Variant), LemonSqueezyKnownVariant> _live;

    internal LemonSqueezyLicenseCatalogue(IEnumerable<LemonSqueezyKnownVariant> testVariants, IEnumerable<LemonSqueezyKnownVariant> liveVariants)
    {
        _test = Index(testVariants);
        _live = Index(liveVariants);
        if (_test.Keys.Any(_live.ContainsKey)) throw new ArgumentException("Test and Live catalogues must not share a store and variant ID.");
    }

    internal string Resolve(LemonSqueezyMeta? meta, LemonSqueezyCatalogueMode mode)
    {
        if (meta is null || meta.StoreId <= 0 || meta.ProductId <= 0 || meta.VariantId <= 0) throw new InvalidLicenseKeyError("License product information is missing.");
        // Example: store 284134, variant 1419388 and product 902273 in Live mode resolve to
        // Essentials, while the same IDs in Test mode are not found and throw.
        if (!(mode == LemonSqueezyCatalogueMode.Live ? _live : _test).TryGetValue((meta.StoreId, meta.VariantId), out var known) || known.ProductId != meta.ProductId)
            throw new InvalidLicenseKeyError("This license does not belong to a supported HiFi Control product.");
        return known.LicenseType;
    }

    private static IReadOnlyDictionary<(int Store, int Variant), LemonSqueezyKnownVariant> Index(IEnumerable<LemonSqueezyKnownVariant> variants)
    {
        var value = variants.ToArray();
        // Checks run on the materialized array, so the input is enumerated only once.
        if (value.Any(item => item.StoreId <= 0 || item.ProductId <= 0 || item.VariantId <= 0 || !AllowedLicenseTypes.Contains(item.LicenseType)))
            throw new ArgumentException("Catalogue entries require positive IDs and a supported paid license type.", nameof(variants));
        // ToDictionary throws ArgumentException if two entries in one list share a store and
        // variant pair.
        return value.ToDictionary(item => (item.StoreId, item.VariantId));
    }
}
