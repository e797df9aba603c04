/*
 * Base type for a registered audio component. It holds the component's id, brand, model, display
 * name, icon, component types and the provider that supplied it, all fixed at construction. Host
 * name, MAC address and the local-software and online-service flags are settable, so callers fill
 * them in after construction.
 */
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.Contracts.Features.AudioComponents;

public abstract class AudioComponentRegistration
{
    public string Id { get; }
    
    public string BrandName { get; }
    public string ModelName { get; }
    
    /// <summary>
    /// The constructor does not set this; null! only silences the nullable warning, so it stays
    /// null until a caller assigns it.
    /// </summary>
    public string HostName { get; set; } = null!;
    
    public string? MacAddress { get; set; }
    
    public bool IsLocalSoftware { get; set; }

    public bool IsOnlineMusicService { get; set; }
    
    public IProvideAudioComponents Provider { get; }
    
    public string DisplayName { get; }
    
    public string? EcosystemLabel { get; }
    
    public AudioComponentType[] ComponentTypes { get; }
    
    public ImageData Icon { get; }

    /// <summary>
    /// Stores each argument as given, with no validation; the ecosystem label is null when omitted.
    /// </summary>
    protected AudioComponentRegistration(string id, IProvideAudioComponents provider,
        string brandName, string modelName, string displayName, 
        ImageData icon, AudioComponentType[] componentTypes, string? ecosystemLabel = null)
    {
        Id = id;
        Provider = provider;
        BrandName = brandName;
        ModelName = modelName;
        DisplayName = displayName;
        EcosystemLabel = ecosystemLabel;
        Icon = icon;
        ComponentTypes = componentTypes;
    }
}
