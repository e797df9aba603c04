/*
 * Builds a display label from a brand and a model, returning whichever one is present when the
 * other is blank.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public static class BrandAndModelPrinter
{
    public static string Print(AudioComponentRegistration registration) => Print(registration.BrandName, registration.ModelName);
    
    public static string Print(string brand, string model)
    {
        if (string.IsNullOrWhiteSpace(brand) && string.IsNullOrWhiteSpace(model))
        {
            return "Unknown Brand and Model";
        }
        
        if (string.IsNullOrWhiteSpace(brand))
        {
            return model;
        }
        
        if (string.IsNullOrWhiteSpace(model))
        {
            return brand;
        }
        
        brand = brand.Trim();
        model = model.Trim();
        
        // The check runs after trimming, so brand "Acme" with model "Acme X1" prints "Acme X1",
        // not "Acme Acme X1"; the match is case-sensitive.
        if (model.StartsWith(brand))
        {
            return model;
        }

        return $"{brand} {model}";
    }
}
