/*
 * Wraps image content held as a Base64-encoded string.
 */
namespace ValsaNia.Contracts.Presentation;

public sealed record ImageData(string Base64);
