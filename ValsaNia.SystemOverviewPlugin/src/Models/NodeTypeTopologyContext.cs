/*
 * Carries the inputs passed to each node type's GetPortsForRegistration: the registration,
 * connections already made, and the product information catalog.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

internal sealed record NodeTypeTopologyContext(
    AudioComponentRegistration Registration,
    IReadOnlyList<ConnectionModel> ExistingConnections,
    IProductInformationCatalog ProductInformationCatalog);
