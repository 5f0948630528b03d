/*
 * Immutable records that share a protocol number and an operation id: a full activation handoff, a
 * compact pointer that ties an operation id and generation to a handoff hash string, and a restart
 * request naming an executable, its hash and an expiry time.
 */
using System;
using System.Text.Json.Serialization;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// With System.Text.Json, a null ReplacementOperationId is left out of the written output, while
/// every other member is always written.
/// </summary>
internal sealed record MacCustodyActivationHandoff(
    int Protocol,
    Guid OperationId,
    string SourceCommit,
    MacCustodyProcessIdentity Parent,
    string RestartExecutable,
    string RestartExecutableSha256,
    MacOwnKeyPreparedGeneration Prepared,
    MacOwnKeyBinding Binding,
    string SourceKind,
    string SourceSnapshotSha256,
    string SettingsSha256,
    string AccountSessionSha256,
    string? Bootstrap,
    string ApprovalSha256,
    DateTimeOffset HelperDeadlineUtc,
    string[] IsolatedFolders,
    MacCustodyProcessIdentity[] ApprovedAgentProcesses,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ReplacementOperationId = null);

internal sealed record MacCustodyOperationPointer(
    int Protocol,
    Guid OperationId,
    string Generation,
    string HandoffSha256);

/// <summary>
/// The expiry is a DateTimeOffset, so it carries its own offset.
/// </summary>
internal sealed record MacCustodyRestartRequest(
    int Protocol,
    Guid OperationId,
    string SourceCommit,
    ProfileEpochLeaseIdentity ProfileIdentity,
    MacCustodyProcessIdentity Parent,
    string Executable,
    string ExecutableSha256,
    DateTimeOffset ExpiresAtUtc);
