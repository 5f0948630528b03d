using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Found is the zero default; OutcomeUnknown is kept apart from AbsentWithinHorizon.
/// </summary>
public enum SendLookupStatus
{
    Found,
    AbsentWithinHorizon,
    Conflict,
    Unauthorized,
    OutcomeUnknown,
}

public interface ISendOperationLookup
{
    Task<SendLookupResult> LookupAsync(SendOperationSnapshot snapshot, CancellationToken cancellationToken);
}

/// <summary>
/// The relay's answer about one send operation: whether it knows it (<see cref="Status"/>) and, when
/// found, the operation's fingerprint and share-link route to check against the local snapshot, its
/// result status, the activity it produced and the relay's reason code.
/// </summary>
public sealed record SendLookupResult(
    SendLookupStatus Status,
    string? Fingerprint = null,
    string? Route = null,
    SendResultStatus? ResultStatus = null,
    string? ActivityId = null,
    string? ReasonCode = null);
