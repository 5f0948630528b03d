using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Result of the startup upload-ledger bootstrap: ready, or why not (Kind and a readable Error).
/// Subject names what the failure is about when the agent reported it, such as the first other
/// process counted or the path that could not be written.
/// </summary>
internal sealed record UploadLedgerAttempt
{
    public UploadLedgerAttempt(bool ready, UploadLedgerFailureKind kind, string error)
    {
        Ready = ready;
        Kind = kind;
        Error = error ?? string.Empty;
    }

    public UploadLedgerAttempt(bool ready, UploadLedgerFailureKind kind, string error, string? subject)
        : this(ready, kind, error)
    {
        Subject = subject;
    }

    /// <summary>A fresh ready attempt each time, since <see cref="Subject"/> can be set on it.</summary>
    public static UploadLedgerAttempt Success => new(true, UploadLedgerFailureKind.None, string.Empty);

    public bool Ready { get; }
    public UploadLedgerFailureKind Kind { get; init; }
    public string Error { get; }
    public string? Subject { get; set; }
}
