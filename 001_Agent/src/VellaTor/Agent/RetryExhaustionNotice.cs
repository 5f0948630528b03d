namespace VellaTor.Agent;

/// <summary>
/// The telemetry notice for a request whose retries ran out: its message, category and fingerprint.
/// </summary>
internal sealed record RetryExhaustionNotice(string Message, string Category, string Fingerprint);
