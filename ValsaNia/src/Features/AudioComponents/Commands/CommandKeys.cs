/*
 * Holds string keys for four commands that step backward or forward through input sources and
 * amplifiers.
 */
namespace ValsaNia.Features.AudioComponents.Commands;

internal static class CommandKeys
{
    public const string SelectPreviousInputSourceCommandKey = "SelectPreviousInputSource";
    public const string SelectNextInputSourceCommandKey = "SelectNextInputSource";
    public const string SelectNextAmplifierCommandKey = "SelectNextAmplifier";
    public const string SelectPreviousAmplifierCommandKey = "SelectPreviousAmplifier";
}
