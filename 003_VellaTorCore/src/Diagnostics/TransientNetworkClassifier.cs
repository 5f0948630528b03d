/*
 * Decides whether a log message, with an optional exception and fingerprint, is a known transient
 * network failure and which operation it belongs to. TryClassify first rejects anything actionable
 * (auth or fatal markers, 4xx/5xx status wording or fingerprint values, oversize text), then maps
 * the message to one operation by exact text, prefix or anchored regex. It then checks every
 * exception type named in the text and, when given, the exception chain itself. Key and
 * TryParseKey convert operations to and from stable string keys. Every regex has a 100 ms match
 * timeout.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Recognizes only the process's own transient poll/probe observations.
/// The predicates are intentionally explicit: an unfamiliar message, an actionable
/// tag or an HTTP status cannot enter this path.
/// </summary>
internal static class TransientNetworkClassifier
{
    /// <summary>
    /// Text longer than this counts as actionable, so it is never classified.
    /// </summary>
    private const int MaxInspectedTextLength = 4096;
    private const string ChangeWaitNetworkMessage =
        "Relay change-wait long poll unavailable (timeout); falling back to interval polling";
    private const string ClipboardHistoryNetworkMessage =
        "transfers source threw while refreshing: clipboard (HTTP none)";
    private const string ClipboardLatestPollNetworkMessage = "[clipboard] latest-poll failed";
    private const string ClipboardLatestPayloadNetworkMessage = "[clipboard] latest-payload failed";
    private const string ContactsProjectionNetworkMessage = "[contacts] projection refresh failed";
    private const string ContactsRefreshNetworkMessage = "[contacts] members refresh failed";
    private const string FailoverSwitchPrefix =
        "Relay primary endpoint unreachable — switched to the fallback relay for ";
    private const string RestagePollFailurePrefix = "Restage poll failed for folder ";
    private const string SyncRestagePollFailurePrefix = "[sync] Restage poll failed for folder ";

    internal static bool TryClassify(
        string message,
        Exception? exception,
        string[]? fingerprint,
        out TransientNetworkOperation operation)
    {
        // The out value must be set on every path; it only means something when true is returned.
        operation = TransientNetworkOperation.ChangeFeed;
        if (string.IsNullOrWhiteSpace(message)
            || message.Length > MaxInspectedTextLength
            || IsActionable(message)) return false;
        // Any fingerprint element that is actionable or parses as an integer from 400 to 599
        // blocks classification; for example ["relay", "503"] returns false.
        if (fingerprint is not null && fingerprint.Any(value =>
                IsActionable(value)
                || (int.TryParse(value, out var status) && status is >= 400 and <= 599)))
            return false;

        // Only leading whitespace is trimmed, so a trailing space or newline makes the exact
        // comparisons and the \z-anchored patterns fail.
        var text = message.TrimStart();
        // These three flags are kept because at the end they let a message succeed with no
        // exception and no exception name in its text.
        var restageDeadline = RestageDeadline.IsMatch(text);
        var changeWaitDeadline =
            text == ChangeWaitNetworkMessage || ChangeWaitDeadline.IsMatch(text);
        var probeDeadline = ProbeDeadline.IsMatch(text);
        var requiresException = false;
        MatchCollection exceptionMatches;

        // The branches are tried in order and the first match wins; a message that fits none
        // returns false.
        if (text.StartsWith("[sync] Pull phase failed (", StringComparison.Ordinal)
            && text.Contains("Change feed response timed out after ", StringComparison.Ordinal))
            operation = TransientNetworkOperation.ChangeFeed;
        else if (text.StartsWith(
            "[invite] GetMyDevices: server unreachable ",
            StringComparison.Ordinal))
            operation = TransientNetworkOperation.InviteDevices;
        else if (text.StartsWith(
            "[invite] ListPendingJoinRequests: server unreachable ",
            StringComparison.Ordinal))
            operation = TransientNetworkOperation.InviteJoinRequests;
        else if (text.StartsWith(
            "[invite] GetFolderDevices: server unreachable ",
            StringComparison.Ordinal))
            operation = TransientNetworkOperation.FolderDevices;
        else if (text.StartsWith(
            "[invite] ListPendingInvites: server unreachable ",
            StringComparison.Ordinal))
        {
            // Branches that set requiresException need an exception object as well as matching
            // text; the message alone returns false.
            operation = TransientNetworkOperation.PendingInvites;
            requiresException = true;
        }
        else if (text == ClipboardHistoryNetworkMessage)
        {
            operation = TransientNetworkOperation.ClipboardHistory;
            requiresException = true;
        }
        else if (IncomingPollFailure.IsMatch(text))
        {
            operation = TransientNetworkOperation.IncomingPoll;
            requiresException = true;
        }
        else if (text is ClipboardLatestPollNetworkMessage
            or ClipboardLatestPayloadNetworkMessage)
        {
            operation = text == ClipboardLatestPollNetworkMessage
                ? TransientNetworkOperation.ClipboardLatestPoll
                : TransientNetworkOperation.ClipboardLatestPayload;
            requiresException = true;
        }
        else if (ContactClipboardSentFailure.IsMatch(text))
        {
            operation = TransientNetworkOperation.ContactClipboardSentPoll;
            requiresException = true;
        }
        else if (RetryingReadFailure.IsMatch(text))
        {
            // RetryingReadFailure accepts two prefixes; the BATCH-RECV one selects the batch poll,
            // any other match the contact-clipboard incoming poll.
            operation = text.StartsWith("[BATCH-RECV]", StringComparison.Ordinal)
                ? TransientNetworkOperation.ManualTransferBatchPoll
                : TransientNetworkOperation.ContactClipboardIncomingPoll;
            requiresException = true;
        }
        else if (text == ContactsProjectionNetworkMessage)
        {
            operation = TransientNetworkOperation.ContactsProjection;
            requiresException = true;
        }
        else if (text == ContactsRefreshNetworkMessage)
        {
            operation = TransientNetworkOperation.ContactsRefresh;
            requiresException = true;
        }
        else if (changeWaitDeadline)
        {
            // Reached by the exact fallback message or by the consecutive-deadline pattern.
            operation = TransientNetworkOperation.ChangeWait;
        }
        else if (probeDeadline)
        {
            operation = TransientNetworkOperation.RelayHealthProbe;
        }
        else if (text.StartsWith(FailoverSwitchPrefix, StringComparison.Ordinal))
        {
            operation = TransientNetworkOperation.RelayFailover;
        }
        else if (text.StartsWith("[QUOTA] refresh result=FAIL reason=", StringComparison.Ordinal))
        {
            operation = TransientNetworkOperation.RelayUsage;
        }
        else if (restageDeadline || text.StartsWith(RestagePollFailurePrefix, StringComparison.Ordinal)
            || text.StartsWith(SyncRestagePollFailurePrefix, StringComparison.Ordinal))
        {
            // Covers the restage deadline pattern and both plain restage prefixes.
            operation = TransientNetworkOperation.RestagePoll;
        }
        else
            return false;

        if (requiresException && exception is null) return false;
        // Every exception type named in the text must be a transport type; a message naming
        // HttpRequestException and also NullReferenceException is rejected by the second name.
        exceptionMatches = ExceptionName.Matches(text);
        if (exceptionMatches.Any(match => !IsTransportTypeName(match.Groups["type"].Value)))
            return false;
        // Without an exception, the text must name a transport exception or be a deadline message;
        // "[QUOTA] refresh result=FAIL reason=timeout" alone therefore returns false.
        if (exception is null)
            return exceptionMatches.Count > 0 || restageDeadline || changeWaitDeadline
                || probeDeadline;
        // With an exception present, its chain decides, deadline messages included.
        return IsTransportException(exception);
    }

    /// <summary>
    /// Gives each operation a fixed string key; a value not listed throws.
    /// </summary>
    internal static string Key(TransientNetworkOperation operation) => operation switch
    {
        TransientNetworkOperation.ChangeFeed => "change-feed",
        TransientNetworkOperation.InviteDevices => "invite-devices",
        TransientNetworkOperation.InviteJoinRequests => "invite-join-requests",
        TransientNetworkOperation.RelayFailover => "relay-failover",
        TransientNetworkOperation.RelayUsage => "relay-usage",
        TransientNetworkOperation.RestagePoll => "restage-poll",
        TransientNetworkOperation.FolderDevices => "invite-folder-devices",
        TransientNetworkOperation.ChangeWait => "change-wait",
        TransientNetworkOperation.RelayHealthProbe => "relay-health-probe",
        TransientNetworkOperation.PendingInvites => "invite-pending",
        TransientNetworkOperation.ClipboardHistory => "clipboard-history",
        TransientNetworkOperation.IncomingPoll => "incoming-poll",
        TransientNetworkOperation.ClipboardLatestPoll => "clipboard-latest-poll",
        TransientNetworkOperation.ClipboardLatestPayload => "clipboard-latest-payload",
        TransientNetworkOperation.ContactClipboardSentPoll => "contact-clipboard-sent-poll",
        TransientNetworkOperation.ManualTransferBatchPoll => "manual-transfer-batch-poll",
        TransientNetworkOperation.ContactClipboardIncomingPoll => "contact-clipboard-incoming-poll",
        TransientNetworkOperation.ContactsProjection => "contacts-projection",
        TransientNetworkOperation.ContactsRefresh => "contacts-refresh",
        _ => throw new ArgumentOutOfRangeException(nameof(operation))
    };

    internal static bool TryParseKey(string key, out TransientNetworkOperation operation)
    {
        // Inverse of Key by scanning every enum value with an ordinal, case-sensitive comparison;
        // an unknown key returns false with ChangeFeed as the placeholder.
        foreach (var candidate in Enum.GetValues<TransientNetworkOperation>())
            if (string.Equals(Key(candidate), key, StringComparison.Ordinal))
            {
                operation = candidate;
                return true;
            }
        operation = TransientNetworkOperation.ChangeFeed;
        return false;
    }

    internal static bool HasActionableSignal(string? value) => IsActionable(value);

    /// <summary>
    /// Null counts as actionable and markers match case-insensitively; HttpFailure catches forms
    /// such as "status code: 404" or "HTTP/1.1 502".
    /// </summary>
    private static bool IsActionable(string? value) =>
        value is null
        || value.Length > MaxInspectedTextLength
        || value.Contains("manual_e2e_", StringComparison.OrdinalIgnoreCase)
        || value.Contains("[FATAL]", StringComparison.OrdinalIgnoreCase)
        || value.Contains("[AUTH]", StringComparison.OrdinalIgnoreCase)
        || value.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
        || value.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
        || value.Contains("Bearer token rejected", StringComparison.OrdinalIgnoreCase)
        || HttpFailure.IsMatch(value);

    /// <summary>
    /// Compares only the captured simple name, so a namespace-qualified name is judged the same as
    /// the bare one.
    /// </summary>
    private static bool IsTransportTypeName(string name) =>
        name is "HttpRequestException" or "TaskCanceledException"
            or "OperationCanceledException" or "TimeoutException" or "SocketException";

    private static bool IsTransportException(Exception exception)
    {
        // Unwraps single-inner AggregateExceptions; an aggregate with zero or several inner
        // exceptions is rejected.
        while (exception is AggregateException aggregate)
        {
            if (aggregate.InnerExceptions.Count != 1) return false;
            exception = aggregate.InnerExceptions[0];
        }

        // The outermost exception must be one of these; TaskCanceledException passes as a subclass
        // of OperationCanceledException.
        if (exception is not (HttpRequestException or OperationCanceledException
            or TimeoutException or SocketException)) return false;

        // The first pass over the whole chain sets this flag before the second pass, because the
        // second pass needs it even for links that come before the timeout.
        var httpClientTimeout = false;
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // These formats contain HTTP status codes or request/response cancellation wording
            // that cannot be distinguished by policy alone.
            if (IsActionable(current.Message)
                || current is HttpRequestException { StatusCode: not null })
                return false;
            // Set by any TimeoutException, or by a cancellation whose message contains
            // "HttpClient.Timeout".
            httpClientTimeout |= current is TimeoutException
                || current is OperationCanceledException
                and { Message: { } message }
                && message.Contains("HttpClient.Timeout", StringComparison.Ordinal);
        }

        // Second pass: every link in the chain must be transport-shaped.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // A disposed SslStream or NetworkStream is accepted only when the chain shows an
            // HttpClient timeout; any other disposed object rejects.
            if (current is ObjectDisposedException disposed)
            {
                if (!httpClientTimeout || disposed.ObjectName
                    is not ("SslStream" or "System.Net.Security.SslStream"
                        or "NetworkStream" or "System.Net.Sockets.NetworkStream"))
                    return false;
                continue;
            }
            // An IOException other than a ResponseEnded HttpIOException is accepted only under an
            // HttpClient timeout or when it wraps a SocketException.
            if (current is IOException and not HttpIOException
                { HttpRequestError: HttpRequestError.ResponseEnded })
            {
                if (httpClientTimeout || current.InnerException is SocketException) continue;
                return false;
            }
            // Any other type in the chain rejects, while a ResponseEnded HttpIOException is
            // accepted here.
            if (current is not (HttpRequestException or OperationCanceledException or TimeoutException
                or SocketException or HttpIOException
                { HttpRequestError: HttpRequestError.ResponseEnded }))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Matches HTTP, status or code wording followed by a 4xx or 5xx number, plus the standard
    /// HttpClient non-success message; a match running past 100 ms throws
    /// RegexMatchTimeoutException instead of returning false.
    /// </summary>
    private static readonly Regex HttpFailure = new(
        @"\b(?:HTTP(?:/[\d.]+)?(?:[\s_-]+(?:status|code))?|status(?:[\s_-]*code)?|code)[\s:=(\[\]-]*[45]\d{2}\b" +
        @"|\bResponse\s+status\s+code\s+does\s+not\s+indicate\s+success\s*:\s*[45]\d{2}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Anchored to the whole message; the timeout count must start with 1–9, so "0 consecutive
    /// timeouts" does not match.
    /// </summary>
    private static readonly Regex RestageDeadline = new(
        @"^Restage poll unreachable: [1-9]\d* consecutive timeouts for folder [^\r\n]+ " +
        @"\(deadline now \d+s\) — donor self-heal cannot run for this folder\.\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Whole-message match; the consecutive count must be at least 1.
    /// </summary>
    private static readonly Regex ChangeWaitDeadline = new(
        @"^Relay change-wait long poll exceeded its deadline \([1-9]\d* consecutive\); " +
        @"falling back to interval polling\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Accepts only the three listed probe states and the three listed trailing reasons.
    /// </summary>
    private static readonly Regex ProbeDeadline = new(
        @"^Relay probe did not come back \((?:Unknown|VellaTorUnreachable|NoInternet)\) — holding the " +
        @"health indicator at unknown: (?:Relay health check exceeded its [1-9]\d*s deadline|" +
        @"The operation was canceled\.|A task was canceled\.)\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Both wordings must name one of the five transport exception types in exactly the logged
    /// sentence.
    /// </summary>
    private static readonly Regex IncomingPollFailure = new(
        @"^Incoming-transfer poll (?:could not reach the relay \(" +
        @"(?:TaskCanceledException|OperationCanceledException|HttpRequestException|TimeoutException|SocketException)\)\. " +
        @"Files sent to this device will be retried on the next poll\.|" +
        @"threw: (?:TaskCanceledException|OperationCanceledException|HttpRequestException|TimeoutException|SocketException)\. " +
        @"Files sent to this device are not being listed or downloaded\.)\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Requires a transport type after ex= and a non-empty single-line detail up to the end.
    /// </summary>
    private static readonly Regex ContactClipboardSentFailure = new(
        @"\A\[CONTACT-CLIPBOARD\] poll-sent result=FAIL reason=sent poll failed " +
        @"ex=(?:TaskCanceledException|OperationCanceledException|HttpRequestException|" +
        @"TimeoutException|SocketException): [^\r\n]+\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    // Batch and pairwise poll catches deliberately distinguish a fail-fast fatal exception from
    // a logged transient retry: only the exact transport retry wording is observation backed.
    private static readonly Regex RetryingReadFailure = new(
        @"\A(?:\[BATCH-RECV\] poll result=FAIL reason=non-fatal; retrying ex=|" +
        @"\[CONTACT-CLIPBOARD\] poll-incoming result=FAIL reason=incoming poll failed ex=)" +
        @"(?:TaskCanceledException|OperationCanceledException|HttpRequestException|TimeoutException|SocketException): " +
        @"[^\r\n]+\z",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    // Matches CLR exception type names, optionally namespace-qualified; any name that is
    // not a transport type prevents classification above.
    private static readonly Regex ExceptionName = new(
        @"\b(?:System(?:\.[A-Za-z_][A-Za-z0-9_]*)*\.)?(?<type>[A-Za-z_][A-Za-z0-9_]*Exception)\b",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
}
