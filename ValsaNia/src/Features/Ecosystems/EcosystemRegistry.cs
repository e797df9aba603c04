/*
 * Keeps a lock-guarded list of ecosystems keyed case-insensitively by Id, and matches brand
 * strings against each ecosystem's keywords. Register replaces any entry that has the same Id.
 * ResolveByBrand returns the first match in list order. GetAll hands out a copy, so callers never
 * enumerate the locked list.
 */
using ValsaNia.Contracts.Features.Ecosystems;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Features.Ecosystems;

internal sealed class EcosystemRegistry : IEcosystemRegistry
{
    private readonly List<EcosystemInfo> _ecosystems = [];
    private readonly object _lock = new();

    public void Register(EcosystemInfo ecosystem)
    {
        lock (_lock)
        {
            // Because the old entry is removed before the new one is added, a re-registered
            // ecosystem moves to the end of the list and is checked last by ResolveByBrand.
            _ecosystems.RemoveAll(e => e.Id.Equals(ecosystem.Id, System.StringComparison.OrdinalIgnoreCase));
            _ecosystems.Add(ecosystem);
        }
    }

    public EcosystemInfo? ResolveByBrand(string? brand)
    {
        if (string.IsNullOrWhiteSpace(brand))
            return null;

        lock (_lock)
        {
            foreach (var ecosystem in _ecosystems)
            {
                foreach (var keyword in ecosystem.BrandKeywords)
                {
                    // This is a substring test, so the keyword "acme" matches the brand "ACME
                    // Pro"; the first keyword hit wins even if a later ecosystem would also match.
                    if (brand.Contains(keyword, System.StringComparison.OrdinalIgnoreCase))
                        return ecosystem;
                }
            }
        }

        return null;
    }

    public IReadOnlyList<EcosystemInfo> GetAll()
    {
        lock (_lock)
        {
            return _ecosystems.ToList();
        }
    }
}
