/*
 * Immutable preset made of a number, a name, a main image and fallback images.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;

public class Preset(int number, string name, Uri image, IReadOnlyList<Uri>? fallbackImages = null)
{
    public int Number { get; } = number;
    public string Name { get; } = name;
    public Uri Image { get; } = image;
    /// <summary>
    /// A null argument becomes an empty array, so readers never need a null check.
    /// </summary>
    public IReadOnlyList<Uri> FallbackImages { get; } = fallbackImages ?? Array.Empty<Uri>();

    /// <summary>
    /// A preset numbered 3 and named Radio renders as "3. Radio".
    /// </summary>
    public override string ToString()
    {
        return $"{Number}. {Name}";
    }
}
