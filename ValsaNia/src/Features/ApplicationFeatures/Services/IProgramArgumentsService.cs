/*
 * Looks up a program argument by name; the result may be null.
 */
namespace ValsaNia.Features.ApplicationFeatures.Services;

internal interface IProgramArgumentsService
{
    string? GetArgument(string argumentName);
}
