/*
 * Two immutable positional records pair a protocol number and operation id with a SHA-256 digest
 * string, and compare by value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacCustodyRestartPointer(int Protocol, Guid OperationId, string RequestSha256);

/// <summary>
/// Nothing here restricts Phase to particular values.
/// </summary>
internal sealed record MacCustodyActivationStatus(
    int Protocol,
    Guid OperationId,
    string HandoffSha256,
    MacCustodyProcessIdentity Helper,
    string Phase
);
