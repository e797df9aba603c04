/*
 * Answers whether a feature instance is supported. It matches either the exact runtime type or,
 * for plugin features, a "FullName, AssemblyName" string.
 */
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.FeatureManagement.Services;

public sealed class FeatureSelection
{
    private readonly HashSet<Type> _supportedTypes;
    private readonly HashSet<string> _supportedPluginFeatures;

    public FeatureSelection(IEnumerable<Type> supportedTypes, IEnumerable<string>? supportedPluginFeatures = null)
    {
        _supportedTypes = new HashSet<Type>(supportedTypes);
        _supportedPluginFeatures = new HashSet<string>(supportedPluginFeatures ?? Array.Empty<string>());
    }

    public bool Supports(IFeature feature)
    {
        var featureType = feature.GetType();
        // The type match is exact, so subclasses of a supported type do not match. Plugin entries
        // must look like "Ns.Feature, PluginAssembly", without version or culture.
        return _supportedTypes.Contains(featureType) ||
               _supportedPluginFeatures.Contains($"{featureType.FullName}, {featureType.Assembly.GetName().Name}");
    }
}
