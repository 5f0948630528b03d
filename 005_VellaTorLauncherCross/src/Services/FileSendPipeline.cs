/*
 * Immutable records carry a file send from the user-level request through the transport call to a
 * reported outcome. FileSendRequest ties a file and transfer id to a ManualSendTarget,
 * FileSendTransportRequest adds server, auth, client and optional hooks, and FileSendOutcome holds
 * the result with factories for fixed failures.
 */
using System.Net;
using System.Net.Http;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tokens and HTTP clients come from delegates on the request, and every optional hook defaults to
/// null.
/// </summary>
internal sealed record FileSendTransportRequest(
    string ServerUrl,
    string FilePath,
    string FileName,
    string ReceiverDeviceId,
    Func<Task<string>> TokenProvider,
    Func<string, HttpClient> ClientFactory,
    CancellationToken CancellationToken,
    string ClientTransferId,
    string RecipientUserId,
    string? NoteText = null,
    ManualTransferUploadSnapshotCache? SnapshotCache = null,
    ManualTransferE2eClient? E2e = null,
    IProgress<UploadByteProgress>? Progress = null,
    ManualTransferUploadContentFingerprint? ExpectedContentFingerprint = null
);

/// <summary>In-memory file-send input. No instance stores file bytes in a string or array.</summary>
internal sealed record FileSendRequest(
    string FilePath,
    string FileName,
    ManualSendTarget Target,
    string ClientTransferId,
    string? NoteText = null,
    ManualTransferUploadContentFingerprint? ExpectedContentFingerprint = null
);

/// <summary>
/// None of the factories below sets RefusedLocally or AdmissionFailure, so those keep false and
/// null.
/// </summary>
internal sealed record FileSendOutcome(
    bool Ok,
    HttpStatusCode Status,
    string ErrorBody,
    string? SuccessJson,
    bool NoSession,
    FileSendFailureKind FailureKind,
    FileSendRequest Request,
    bool RefusedLocally = false,
    TransferAdmissionFailure? AdmissionFailure = null
)
{
    /// <summary>
    /// There is no request here, so a placeholder with empty path, name and transfer id keeps only
    /// the target, reported as 403.
    /// </summary>
    public static FileSendOutcome InvalidTarget(ManualSendTarget target) => new(
        false,
        HttpStatusCode.Forbidden,
        string.Empty,
        null,
        false,
        FileSendFailureKind.InvalidTarget,
        new FileSendRequest(string.Empty, string.Empty, target, string.Empty)
    );

    /// <summary>
    /// Uses the same placeholder request as InvalidTarget, reported as 409 Conflict.
    /// </summary>
    public static FileSendOutcome AlreadyRunning(ManualSendTarget target) => new(
        false,
        HttpStatusCode.Conflict,
        string.Empty,
        null,
        false,
        FileSendFailureKind.AlreadyRunning,
        new FileSendRequest(string.Empty, string.Empty, target, string.Empty)
    );

    /// <summary>
    /// Keeps the caller's request and reports 400.
    /// </summary>
    public static FileSendOutcome InvalidRequest(FileSendRequest request) => new(
        false,
        HttpStatusCode.BadRequest,
        string.Empty,
        null,
        false,
        FileSendFailureKind.InvalidRequest,
        request
    );

    /// <summary>
    /// Cancelled and LifecycleEnded both report 408, so tell them apart by FailureKind, not Status.
    /// </summary>
    public static FileSendOutcome Cancelled(FileSendRequest request) => new(
        false,
        HttpStatusCode.RequestTimeout,
        string.Empty,
        null,
        false,
        FileSendFailureKind.Cancelled,
        request
    );

    public static FileSendOutcome LifecycleEnded(FileSendRequest request) => new(
        false,
        HttpStatusCode.RequestTimeout,
        string.Empty,
        null,
        false,
        FileSendFailureKind.LifecycleEnded,
        request
    );
}
