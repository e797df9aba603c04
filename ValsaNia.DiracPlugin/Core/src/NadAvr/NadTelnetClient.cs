using System.Net.Sockets;
using System.Text;

namespace ValsaNia.DiracPlugin.Features.Dirac.NadAvr;

/// <summary>
/// Minimal client for NAD's line-based text protocol over TCP: one line per request and
/// one per response, delimited by \r - "Variable=?" queries, "Variable=Value"
/// sets/responses.
/// A new TcpClient is opened for each public operation rather than keeping one
/// persistent connection open.
/// </summary>
internal class NadTelnetClient(string hostname)
{
    /// <summary>
    /// Each operation opens its own connection to this host, given as "host[:port]", on port 23
    /// unless a port is given.
    /// </summary>
    private string Hostname = hostname.Split(':')[0];

    private readonly int Port = hostname.Contains(':') ? int.Parse(hostname.Split(':')[1]) : 23;

    // Separate deadlines for establishing the connection and for waiting on the
    // device's responses.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Sends a single "{variable}=?" query and returns the device's response value
    /// (everything past the first '=' on the matching response line, verbatim), or null
    /// when no matching response arrived in time. Connection failures propagate.
    /// </summary>
    public async Task<string> QueryAsync(string variable, CancellationToken cancellationToken = default)
    {
        // A variable without a response comes back as null from GetValueOrDefault despite the
        // non-nullable return type.
        Dictionary<string, string> responses = await QueryManyAsync([variable], cancellationToken).ConfigureAwait(false);
        return responses.GetValueOrDefault(variable);
    }

    /// <summary>
    /// Sends a "{variable}=?" query for each variable in sequence over the same single
    /// connection, then waits for each variable's matching response line, looked up by
    /// name rather than position so out-of-order responses can't be misattributed.
    /// Variables with no response before the connection closes, the ResponseTimeout
    /// elapses or the call is cancelled are left out of the result.
    /// </summary>
    public async Task<Dictionary<string, string>> QueryManyAsync(IReadOnlyCollection<string> variables, CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An empty list returns at once without opening a connection.
        if (variables.Count == 0)
            return results;

        using var client = new TcpClient();

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The ConnectTimeout covers only the TCP handshake itself; waiting for the
            // device's responses is ResponseTimeout's job below.
            connectCts.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(Hostname, Port, connectCts.Token).ConfigureAwait(false);
        }

        await using NetworkStream stream = client.GetStream();
        // AutoFlush sends each query as soon as it is written; "\r" is the protocol's line
        // delimiter.
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r", AutoFlush = true };
        using var reader = new StreamReader(stream, Encoding.ASCII);

        foreach (string variable in variables)
            await writer.WriteLineAsync($"{variable}=?").ConfigureAwait(false);

        // Duplicate variable names collapse to one pending entry, and matching ignores case like
        // the result dictionary.
        var pending = new HashSet<string>(variables, StringComparer.OrdinalIgnoreCase);

        using var responseCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers all responses together, not each line, so with many variables the
        // later ones share what is left of the 5 seconds.
        responseCts.CancelAfter(ResponseTimeout);

        try
        {
            while (pending.Count > 0)
            {
                string? line = await ReadLineAsync(reader, responseCts.Token).ConfigureAwait(false);
                if (line == null)
                    break; // connection closed before everything came back - report what we do have

                // Matched by the response's own variable name (everything before the
                // first '=') rather than assumed to arrive in request order.
                line = line.Trim();
                int equals = line.IndexOf('=');
                // Lines with no '=' or starting with '=' cannot name a variable and are skipped.
                if (equals <= 0)
                    continue; // not one of our responses - ignore

                string id = line[..equals];
                // Only the first response per variable is kept; unsolicited or repeated lines are
                // dropped.
                if (pending.Remove(id))
                    results[id] = line[(equals + 1)..];
            }
        }
        catch (OperationCanceledException)
        {
            // Timed out or cancelled: results holds whatever responses arrived so far.
        }

            return results;
    }

    /// <summary>
    /// Sends a single "{variable}={value}" set command, then reads until the device
    /// answers with a line for that variable, the connection closes, or the
    /// ResponseTimeout elapses. A missing confirmation is not reported.
    /// </summary>
    public async Task SetAsync(string variable, string value, CancellationToken cancellationToken = default)
    {
        using var client = new TcpClient();

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connectCts.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(Hostname, Port, connectCts.Token).ConfigureAwait(false);
        }

        await using NetworkStream stream = client.GetStream();
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r", AutoFlush = true };
        using var reader = new StreamReader(stream, Encoding.ASCII);

        await writer.WriteLineAsync($"{variable}={value}").ConfigureAwait(false);

        // Any line for the same variable ends the wait, whether or not it carries the value that
        // was sent.
        string prefix = $"{variable}=";

        using var responseCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        responseCts.CancelAfter(ResponseTimeout);

        try
        {
            string? line;
            do
            {
                line = await ReadLineAsync(reader, responseCts.Token).ConfigureAwait(false);
                if (line == null)
                    break; // connection closed before answering - nothing more to wait for
            }
            while (!line.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException)
        {
            // The set itself was already sent; there's just no confirmation it landed.
        }
    }

    /// <summary>
    /// Reads one line ending in '\r' (or '\n'). StreamReader.ReadLineAsync would wait after a final
    /// '\r' for a '\n' the device never sends, so the last answer only came with the timeout.
    /// </summary>
    private static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        var next = new char[1];
        while (await reader.ReadAsync(next, cancellationToken).ConfigureAwait(false) > 0)
        {
            if (next[0] is '\r' or '\n')
                return line.ToString();
            line.Append(next[0]);
        }
        return line.Length > 0 ? line.ToString() : null;
    }
}
