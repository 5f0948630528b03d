/*
 * Bundles a verified received contact batch with its offer summary, sender label, and optional
 * error, sender participant or retry flag.
 */
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Positional record, so two instances are equal only when all six values match; omitted trailing
/// arguments default to null, null and false.
/// </summary>
internal sealed record ContactBatchIncoming(
    ManualContactBatchReceivedBatch Verified,
    ManualContactBatchOfferSummary Summary,
    string SenderLabel,
    string? Error = null,
    string? SenderParticipant = null,
    bool RetryPending = false);
