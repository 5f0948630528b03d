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
