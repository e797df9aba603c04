/*
 * Keeps a lock-guarded list of ecosystems, unique by case-insensitive Id. It resolves a brand
 * string to the first registered ecosystem that has one of its keywords inside that string.
 */
using ValsaNia.Contracts.Features.Ecosystems;

namespace ValsaNia.Features.Ecosystems;

internal sealed class EcosystemRegistry : IEcosystemRegistry
{
    private readonly List<EcosystemInfo> _ecosystems = new();
    private readonly object _lock = new();

    public void Register(EcosystemInfo ecosystem)
    {
        lock (_lock)
        {
            // Registering an existing Id replaces the old entry, but the new one moves to the end.
            // ResolveByBrand therefore checks it last.
            _ecosystems.RemoveAll(e => e.Id.Equals(ecosystem.Id, StringComparison.OrdinalIgnoreCase));
            _ecosystems.Add(ecosystem);
        }
    }

    public EcosystemInfo? ResolveByBrand(string? brand)
    {
        if (string.IsNullOrWhiteSpace(brand)) return null;
        lock (_lock)
        {
            // The first match in list order wins. For example, brand "Acme Pro" matches keyword
            // "acme", because the check ignores case.
            foreach (var eco in _ecosystems)
                foreach (var keyword in eco.BrandKeywords)
                    if (brand.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                        return eco;
        }
        return null;
    }

    public IReadOnlyList<EcosystemInfo> GetAll()
    {
        lock (_lock) return _ecosystems.ToList();
    }
}
