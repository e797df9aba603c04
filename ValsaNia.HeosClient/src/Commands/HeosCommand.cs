namespace ValsaNia.HeosClient.Commands;

/// <summary>
/// Base class for all HEOS commands.
/// </summary>
public abstract class HeosCommand
{
    /// <summary>
    /// Gets the HEOS command group (e.g., "player", "group").
    /// </summary>
    public abstract string CommandGroup { get; }

    /// <summary>
    /// Gets the HEOS command name (e.g., "get_play_state").
    /// </summary>
    public abstract string CommandName { get; }

    /// <summary>
    /// Gets the command parameters as key-value pairs.
    /// </summary>
    public virtual IEnumerable<KeyValuePair<string, string>> GetParameters() => [];

    /// <summary>
    /// Builds the complete HEOS command string.
    /// </summary>
    public string BuildCommand()
    {
        // Materialized once so the empty check and the join enumerate the overrides' iterators a
        // single time.
        var parameters = GetParameters().ToList();

        if (parameters.Count == 0)
        {
            return $"heos://{CommandGroup}/{CommandName}";
        }

        // Keys and values both pass through escaping; pair order is kept as the override yields
        // it. Example: {("pid","5"),("name","a&b")} gives "pid=5&name=a%26b".
        var queryString = string.Join("&",
            parameters.Select(p => $"{EscapeHeosValue(p.Key)}={EscapeHeosValue(p.Value)}"));

        return $"heos://{CommandGroup}/{CommandName}?{queryString}";
    }

    /// <summary>
    /// Escapes special characters in parameter values.
    /// </summary>
    private static string EscapeHeosValue(string value)
    {
        // Null and empty pass through unchanged, so a null value renders as "key=" in the query.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // HEOS requires & and = to be escaped in parameter values
        return value
            .Replace("%", "%25")  // Escape % first
            .Replace("&", "%26")
            .Replace("=", "%3D");
    }
}
