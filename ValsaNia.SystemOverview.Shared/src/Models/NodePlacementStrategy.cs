/*
 * Assigns nodes to layout rows and turns a row and slot into canvas coordinates. Registered
 * components are placed by whether they include the Amplifier type, and manual nodes by their node
 * type. Example: row 3, slot 2 gives (40 + 2 × 200, 80 + 3 × 160) = (440, 560).
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Dacs;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Rows of the type-aware layout, following the signal from top to bottom: network, sources,
/// converters, amplifiers, speakers.
/// </summary>
internal static class NodePlacementStrategy
{
    private const int NetworkRow = 0, SourceRow = 1, ConverterRow = 2, AmplifierRow = 3, PassiveRow = 4;
    private const double Left = 40, Top = 80, ColumnStep = 200, RowStep = 160;

    /// <summary>
    /// A registered component only ever lands on the amplifier row or the source row.
    /// </summary>
    public static int GetRow(AudioComponentRegistration registration) =>
        registration.ComponentTypes.Contains(AudioComponentType.Amplifier) ? AmplifierRow : SourceRow;

    /// <summary>
    /// Every other node type, custom and computer nodes included, falls to the source row.
    /// </summary>
    public static int GetRowForManualNode(NodeType nodeType) => nodeType switch
    {
        RouterNodeType or NetworkSwitchNodeType => NetworkRow,
        DacNodeType => ConverterRow,
        AmplifierNodeType => AmplifierRow,
        SpeakerNodeType => PassiveRow,
        _ => SourceRow
    };

    public static int GetRowForPassive() => PassiveRow;

    public static NodePosition PositionFor(int row, int slot) => new(Left + slot * ColumnStep, Top + row * RowStep);
}
