namespace VellaTor.Agent;

/// <summary>
/// The relay's answer to a rename hint: announced (or already announced, an idempotent replay),
/// the source was missing on the relay, the device's role may not mutate content, or no answer
/// was obtained (the hint failed and may be retried).
/// </summary>
internal enum RenameHintOutcome
{
    Announced,
    AlreadyAnnounced,
    SourceMissing,
    Denied,
    Failed
}
