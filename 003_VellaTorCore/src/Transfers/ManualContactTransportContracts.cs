/*
 * Immutable records for manual contact batch transfers: an acknowledgement with receipts for one
 * manifest revision, per-batch offer summaries, and pages of those summaries.
 */
using System.Collections.Generic;

namespace VellaTor.Core.Transfers;

public sealed record ManualContactBatchAck(
    string ManifestIdentity,
    long ManifestRevision,
    IReadOnlyList<ContactBatchReceipt> Receipts);

/// <summary>
/// Creation and expiry times are held as plain strings, and RefusalCode stays null unless a value
/// is passed.
/// </summary>
public sealed record ManualContactBatchOfferSummary(
    string BatchId,
    string ClientBatchId,
    string ManifestIdentity,
    long ManifestRevision,
    int OriginalItemCount,
    string Status,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    string? RefusalCode = null);

public sealed record ManualContactBatchOfferPage(
    IReadOnlyList<ManualContactBatchOfferSummary> Batches,
    string? NextCursor);
