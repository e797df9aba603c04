using System.Buffers.Text;

namespace ValsaNia.Contracts.Features.AudioComponents;

public static class AudioComponentIdGenerator
{
    /// <summary>
    /// Every call yields a different id, so use this overload only when the device offers no
    /// lasting identifier.
    /// </summary>
    public static string Generate(string brandName, string modelName)
    {
        // Use a random Guid as the stableUniqueId
        var id = Base64Url.EncodeToString(Guid.NewGuid().ToByteArray());
        
        return Generate(brandName, modelName, id);
    }

    /// <summary>
    /// Example: " Acme ", "X1", "AA:BB-CC" gives "acme-x1-aabbcc". Blank brand and model give
    /// "-aabbcc".
    /// </summary>
    public static string Generate(string brandName, string modelName, string stableUniqueId)
    {
        // Combine brand and model name into a hyphen-separated string, remove any hyphens and colons and spaces from the
        // stableUniqueId, and combine them with a hyphen.  Lowercase the entire string to ensure consistency.
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(brandName)) parts.Add(brandName.Trim());
        if (!string.IsNullOrWhiteSpace(modelName)) parts.Add(modelName.Trim());

        // ToLower uses the current culture, while the unique part uses ToLowerInvariant, so ids
        // could differ between cultures.
        var namePart = string.Join('-', parts).ToLower().Trim();
        // Only colons, hyphens and spaces are stripped; any other separator stays in the id.
        var uniquePart = stableUniqueId.ToLowerInvariant().Replace(":", "").Replace("-", "").Replace(" ", "");

        return $"{namePart}-{uniquePart}";
    }
}
