
/*
 * Immutable input source with an id, a name, an optional image URI and a transport that defaults
 * to Unknown when omitted.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;

public class AmpSource(
    string id,
    string name,
    Uri? image,
    AudioSourceTransport transport = AudioSourceTransport.Unknown)
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    public Uri? Image { get; } = image;

    public AudioSourceTransport Transport { get; } = transport;
}
