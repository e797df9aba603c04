/*
 * Holds the key string that binds the Toggle Dirac hotkey command.
 */
namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

internal static class DiracCommandKeys
{
    public const string ToggleDiracCommandKey = "ToggleDirac";
}
