/*
 * An option pairing an identifier with the name shown for it.
 */
namespace ValsaNia.Presentation.General;

public sealed record RotaryChoiceOption(string Id, string Name);
