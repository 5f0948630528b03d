/*
 * Groups the root path, state readers, authorization checks, hold actions, hashing and identity
 * lookup for rename handling into one record, and defines a rename hint reply and an exception for
 * deferred publication.
 */
using VellaTor.Core;

namespace VellaTor.Agent;

/// <summary>
/// The last seven parameters default to null, so code using this environment must cope with any of
/// them being absent.
/// </summary>
internal sealed record RenameIntentEnvironment(
    string Root,
    Func<string, bool> IsUsableRelativePath,
    Func<string, LocalStateEntry> ReadState,
    Func<string, string, int, IReadOnlyList<LocalStateEntry>> ReadStatePage,
    Func<LocalMutationAuthorizationObservation> ObserveAuthorization,
    Func<bool> IsOutboundSuppressed,
    Func<string, bool> IsQuarantined,
    Action<string> HoldSource,
    Func<string, CancellationToken, Task<string>> HashFile,
    IRenameFileIdentityProvider IdentityProvider,
    Func<string, string, bool>? HoldSourceOnce = null,
    Func<TimeSpan>? MonotonicTime = null,
    Action<string, string, bool>? SourceAnnounced = null,
    Action<string, string, bool, string, int, string, bool, Func<bool>>? SourceReceiptAnnounced = null,
    Func<LocalMutationAuthorizationObservation>? ReceiptAuthorization = null,
    Func<string, string, string, string, string, bool>? HoldDirectorySourceOnce = null,
    Func<string, int, bool>? CanRecoverLocalDelete = null);

/// <summary>
/// RelayReachable defaults to true, so a reply built from only an outcome and reason treats the
/// relay as reachable.
/// </summary>
internal sealed record RenameHintReply(
    RenameHintOutcome Outcome,
    string? Reason,
    bool RelayReachable = true);

internal sealed class RenamePublicationDeferredException : Exception
{
    /// <summary>
    /// The message is fixed, so every instance carries the same text and no inner exception.
    /// </summary>
    public RenamePublicationDeferredException()
        : base("Publication waits for a durable rename outcome.")
    {
    }
}
