namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Non-generic base of the utilities a component offers; the image-typed members are on
/// IAudioComponentUtility&lt;TImage&gt;.
/// </summary>
public interface IAudioComponentUtility
{
}
