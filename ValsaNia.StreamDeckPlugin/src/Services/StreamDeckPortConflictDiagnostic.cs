namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// What was found holding the port; OwnerDescription is null when nothing could be named.
/// </summary>
internal sealed record StreamDeckPortConflictDiagnostic(string? OwnerDescription)
{
    public string CreateUserMessage(int port) => OwnerDescription is null
        ? $"The Stream Deck connection could not listen on port {port}."
        : $"The Stream Deck connection could not listen on port {port}: it is used by {OwnerDescription}. Choose another port in the Stream Deck settings.";
}
