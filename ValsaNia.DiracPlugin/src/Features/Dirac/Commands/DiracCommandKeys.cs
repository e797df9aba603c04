/*
 * Holds the string that the Toggle Dirac Live command uses as both its Id and its Key.
 */
namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

internal static class DiracCommandKeys
{
    public const string ToggleDiracCommandKey = "ToggleDirac";
}
