/*
 * Captures a failed listener start, and the conflict diagnostic builds its user-facing message.
 */
namespace ValsaNia.StreamDeckPlugin.Services;

internal sealed record StreamDeckListenerFailure(
    int Port,
    int NativeErrorCode,
    StreamDeckPortConflictDiagnostic PortConflict)
{
    public string UserMessage => PortConflict.CreateUserMessage(Port);
}
