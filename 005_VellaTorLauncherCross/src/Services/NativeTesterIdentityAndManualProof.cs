/*
 * Declares three data-only records compared by value: a tester process's identity details, a
 * manual file transfer request, and the result of looking such a transfer up.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record NativeTesterIdentityProof(
    int Pid,
    DateTimeOffset ProcessStartedAtUtc,
    string ProfilePath,
    string Endpoint,
    string Challenge,
    string AccountId,
    bool EmailLinked,
    string DeviceId,
    DateTimeOffset QuotaFetchedAtUtc,
    DateTimeOffset DevicesFetchedAtUtc);

/// <summary>
/// Only the two recipient fields may be null.
/// </summary>
internal sealed record NativeTesterManualOperation(
    string ClientTransferId,
    string FileName,
    string SourceSha256,
    long SourceSizeBytes,
    string TargetKind,
    string? RecipientUserId,
    string? ReceiverDeviceId);

/// <summary>
/// All fields but Complete and FetchedAtUtc may be null, so a lookup may carry only its time and
/// completion flag.
/// </summary>
internal sealed record NativeTesterManualLookup(
    bool Complete,
    DateTimeOffset FetchedAtUtc,
    string? OperationId,
    string? Status,
    string? ActivityId,
    long? SizeBytes,
    string? ContentHash);
