/*
 * Writes and reads the single-line status marker that the remote host process prints on stdout.
 * Format produces the line that TryParse accepts, so the two must keep the same prefix, key names
 * and space-separated key=value layout. Parsing tolerates extra text before the prefix, unknown
 * keys and malformed tokens. It fails only when the event or a non-negative active count is
 * missing.
 */
using System.Globalization;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Process-state marker emitted on stdout by the remote host process.
/// Each line carries the event name, the number of active connections
/// and whether the event was unexpected.
/// </summary>
public sealed record RemoteAccessProcessState(
    string Event,
    int ActiveConnections,
    bool Unexpected)
{
    public const string Prefix = "REMOTE_STATE ";
    public const string ListenerReady = "listener_ready";
    public const string DataStarted = "data_started";
    public const string DataEnded = "data_ended";
    public const string ListenerStopped = "listener_stopped";
    public const int AuthorizationLostExitCode = 78;

    /// <summary>
    /// For example, event data_started with 2 connections and Unexpected true gives "REMOTE_STATE
    /// event=data_started active=2 unexpected=true". The count uses invariant culture so its digits
    /// match what TryParse expects.
    /// </summary>
    public string Format() =>
        $"{Prefix}event={Event} " +
        $"active={ActiveConnections.ToString(CultureInfo.InvariantCulture)} " +
        $"unexpected={(Unexpected ? "true" : "false")}";

    public static bool TryParse(string? line, out RemoteAccessProcessState? state)
    {
        state = null;

        if (string.IsNullOrWhiteSpace(line))
            return false;

        var prefixIndex = line.IndexOf(Prefix, StringComparison.Ordinal);

        if (prefixIndex < 0) return false;

        string? eventName = null;

        // -1 marks the count as not yet seen, so a line without an active token is rejected at the
        // final check.
        var active = -1;
        var unexpected = false;

        var payload = line[(prefixIndex + Prefix.Length)..];

        foreach (var token in payload.Split(
                     ' ',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = token.IndexOf('=');

            // Tokens with no '=', an empty key or an empty value are skipped. A repeated key
            // overwrites the earlier value.
            if (separator <= 0 || separator == token.Length - 1)
                continue;

            var key = token[..separator];

            var value = token[(separator + 1)..];

            if (string.Equals(key, "event", StringComparison.Ordinal))
            {
                eventName = value;
            }
            else if (string.Equals(key, "active", StringComparison.Ordinal))
            {
                // NumberStyles.None accepts only plain digits, so a sign, whitespace or decimal
                // point fails the parse.
                int.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out active);
            }
            else if (string.Equals(
                         key,
                         "unexpected",
                         StringComparison.Ordinal))
            {
                bool.TryParse(value, out unexpected);
            }
        }

        if (string.IsNullOrWhiteSpace(eventName) || active < 0)
            return false;

        state = new RemoteAccessProcessState(eventName, active, unexpected);

        return true;
    }
}
