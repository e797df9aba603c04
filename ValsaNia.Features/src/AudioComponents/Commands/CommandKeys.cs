/*
 * String keys for commands that step to the previous or next input source or amplifier; as
 * constants they can appear in attributes and switch cases.
 */
namespace ValsaNia.Features.AudioComponents.Commands;
internal static class CommandKeys
{
    public const string SelectPreviousInputSourceCommandKey = "SelectPreviousInputSource";
    public const string SelectNextInputSourceCommandKey = "SelectNextInputSource";
    public const string SelectNextAmplifierCommandKey = "SelectNextAmplifier";
    public const string SelectPreviousAmplifierCommandKey = "SelectPreviousAmplifier";
}
