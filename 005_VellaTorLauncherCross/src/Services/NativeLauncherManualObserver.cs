/*
 * Immutable records describing one observation of a manual transfer test: the sent side, the
 * recipient journal's rows, and a product record bundling them with an operation and a lookup
 * under one time.
 */
using System.Text.Json;

using VellaTor.Launcher.Cross;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// DownloadedAtUtc is held as text and may be null, unlike the typed FetchedAtUtc.
/// </summary>
internal sealed record NativeTesterManualSent(
    bool Complete,
    DateTimeOffset FetchedAtUtc,
    string Id,
    string Status,
    long SizeBytes,
    string ContentHash,
    string? DownloadedAtUtc,
    string CounterpartUserId,
    string ReceiverDeviceId);

/// <summary>
/// FileSizeBytes may be null while SizeBytes cannot, so both are kept.
/// </summary>
internal sealed record NativeTesterRecipientRow(
    string Id,
    string FileName,
    long SizeBytes,
    string LocalPath,
    string FileSha256,
    long? FileSizeBytes,
    string Ack,
    string OwnerAccountId,
    string OwnerRelay,
    string OwnerDeviceId,
    long OwnerGeneration);

/// <summary>
/// Record equality compares Rows by list reference, not by contents.
/// </summary>
internal sealed record NativeTesterRecipientJournal(
    string Mode,
    bool Complete,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<NativeTesterRecipientRow> Rows);

internal sealed record NativeTesterManualProduct(
    DateTimeOffset ObservedAtUtc,
    NativeTesterManualOperation Operation,
    NativeTesterManualLookup Lookup,
    NativeTesterManualSent Sent,
    NativeTesterRecipientJournal RecipientJournal);
