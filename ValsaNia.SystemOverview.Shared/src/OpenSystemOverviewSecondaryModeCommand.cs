/*
 * Declares the command that the plugin base registers at startup; its Id is the class name, which
 * the open-overview handler also uses.
 */
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview;

internal sealed class OpenSystemOverviewSecondaryModeCommand : IDynamicCommand
{
    public const string CommandId = nameof(OpenSystemOverviewSecondaryModeCommand);
    public string Id => CommandId;
    public string DisplayName => "Open System Overview";
}
