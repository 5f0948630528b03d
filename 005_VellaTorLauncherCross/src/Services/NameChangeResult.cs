namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Outcome of a rename, nickname, remove or block request. StatusCode is the HTTP status of an
/// HttpFailure (0 when nothing was sent or no answer came); FailureReason carries the server's or
/// the network's own words when there were any.
/// </summary>
public sealed record NameChangeResult(
    NameChangeOutcome Outcome,
    int StatusCode = 0,
    string? FailureReason = null)
{
    public static NameChangeResult Success { get; } = new(NameChangeOutcome.Ok);

    public bool IsSuccess => Outcome == NameChangeOutcome.Ok;
}
