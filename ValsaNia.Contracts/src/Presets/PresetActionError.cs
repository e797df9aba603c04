/*
 * Pairs the failing action's display name and description with the exception it threw; Message is
 * read straight from that exception.
 */
namespace ValsaNia.Contracts.Features.Presets;

public class PresetActionError(string actionDisplayName, string actionDescription, Exception exception)
{
    public string ActionDisplayName { get; } = actionDisplayName;
    public string ActionDescription { get; } = actionDescription;
    public Exception Exception { get; } = exception;

    public string Message => Exception.Message;
}
