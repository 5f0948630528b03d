/*
 * Records describing a batch promotion of named payload holds: starting byte usage, one item per
 * hold with its user and global reservations, and the batch outcome.
 */
namespace VellaTor.Server;

public sealed record DurableUploadBatchBaseUsage(
    long UserCommittedBytes,
    long ShareLinkUserBytes,
    long GlobalCommittedBytes);

public sealed record DurableNamedPayloadBatchPromotionItem(
    DurableNamedPayloadHoldRequest Request,
    QuotaReservation UserReservation,
    StagedCapReservation GlobalReservation,
    long SupersededUserBytes = 0);

/// <summary>
/// FailedIndex defaults to -1 and Failure to null when no failing item is given.
/// </summary>
public sealed record DurableNamedPayloadBatchPromotionResult(
    bool Succeeded,
    IReadOnlyList<DurableNamedPayloadPromotionResult> Promotions,
    int FailedIndex = -1,
    DurableNamedPayloadPromotionResult? Failure = null);
