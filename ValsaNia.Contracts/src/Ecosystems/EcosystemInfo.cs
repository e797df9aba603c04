/*
 * Describes an ecosystem by id, display name, brand keywords and accent colour.
 */
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.Contracts.Features.Ecosystems;

public record EcosystemInfo(
    string Id,
    string DisplayName,
    IReadOnlyList<string> BrandKeywords,
    AccentColor Color);
