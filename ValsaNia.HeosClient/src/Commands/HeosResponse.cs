using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaNia.HeosClient.Commands;

/// <summary>
/// Represents the standard heos object structure in HEOS responses.
/// </summary>
public class HeosResponseHeader
{
    /// <summary>
    /// The command that was executed.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// The result of the command (success or fail).
    /// </summary>
    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;

    /// <summary>
    /// Additional message information.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets the result code as enum.
    /// </summary>
    [JsonIgnore]
    public HeosResult ResultCode =>
        Result.Equals("success", StringComparison.OrdinalIgnoreCase)
            ? HeosResult.Success
            : HeosResult.Fail;

    /// <summary>
    /// Parses the message field into a dictionary of key-value pairs.
    /// </summary>
    /// <returns>A dictionary of parsed message parameters.</returns>
    public Dictionary<string, string> ParseMessage()
    {
        // Keys match case-insensitively, so "Text" and "text" land on the same entry and a later
        // duplicate overwrites an earlier one.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A null or empty message yields an empty dictionary rather than null, so callers can
        // always call TryGetValue.
        if (string.IsNullOrEmpty(Message))
            return result;

        // Split by & for key-value pairs
        var pairs = Message.Split('&');
        // Empty segments from "&&" or a trailing '&' split into one empty part and are skipped by
        // the second branch.
        foreach (var pair in pairs)
        {
            // Splitting at the first '=' only keeps any further '=' inside the value, e.g. "a=b=c"
            // gives key "a" and value "b=c".
            var parts = pair.Split('=', 2);
            if (parts.Length == 2)
            {
                // URL decode the value
                var key = Uri.UnescapeDataString(parts[0]);
                // Keys and values are percent-decoded after the split, so an encoded "%26" or
                // "%3D" in a value never breaks the pair boundaries.
                var value = Uri.UnescapeDataString(parts[1]);
                result[key] = value;
            }
            else if (parts.Length == 1 && !string.IsNullOrEmpty(parts[0]))
            {
                // Handle flag-only parameters (e.g., "pid")
                result[Uri.UnescapeDataString(parts[0])] = string.Empty;
            }
        }

        // For example "eid=2&text=ID Not Valid" parses to eid "2" and text "ID Not Valid".
        return result;
    }
}

/// <summary>
/// Class for deserializing raw HEOS responses.
/// </summary>
public class HeosRawResponse
{
    /// <summary>
    /// The heos standard header block.
    /// </summary>
    [JsonPropertyName("heos")]
    public HeosResponseHeader Heos { get; set; } = new HeosResponseHeader();

    /// <summary>
    /// The raw JSON payload data.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }

    /// <summary>
    /// The raw JSON options data.
    /// </summary>
    [JsonPropertyName("options")]
    public JsonElement? Options { get; set; }
}

/// <summary>
/// Represents a strongly-typed response from the HEOS CLI.
/// </summary>
/// <typeparam name="T">The type of the response payload.</typeparam>
public class HeosResponse<T>
{
    /// <summary>
    /// Creates a new HEOS response with the specified header and payload.
    /// </summary>
    public HeosResponse(HeosResponseHeader heos, T payload)
    {
        // The header is stored as given; Success, ErrorMessage and ErrorId all read through it, so
        // it must not be null.
        Heos = heos;
        Payload = payload;
    }

    /// <summary>
    /// The heos metadata for this response.
    /// </summary>
    public HeosResponseHeader Heos { get; }

    /// <summary>
    /// The deserialized payload data.
    /// </summary>
    public T Payload { get; }

    /// <summary>
    /// Whether the response was successful.
    /// </summary>
    public bool Success => Heos.ResultCode == HeosResult.Success;

    /// <summary>
    /// The error message if the request failed.
    /// </summary>
    public string? ErrorMessage =>
        Success ? null : Heos.ParseMessage().TryGetValue("text", out var text) ? text : null;

    /// <summary>
    /// The error ID if the request failed.
    /// </summary>
    public int? ErrorId =>
        Success
            ? null
            : Heos.ParseMessage().TryGetValue("eid", out var eid) && int.TryParse(eid, out var id)
                ? id
                : null;
}
