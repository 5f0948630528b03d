/*
 * Immutable records for a batch of envelopes sent to one recipient: a create request carrying
 * client-chosen ids and envelopes, and a manifest describing the stored batch with per-slot state,
 * revisions and an optional claim.
 */
using System.Collections.Generic;

namespace VellaTor.Core.Transfers;

public sealed record ManualContactBatchCreate(
    string ClientBatchId,
    string RecipientUserId,
    ContactBatchSelection Selection,
    ManualContactBatchAdmission Admission,
    IReadOnlyList<ManualContactBatchEnvelope> Envelopes);

public sealed record ManualContactBatchManifest(
    int ApiVersion,
    int CryptoVersion,
    string BatchId,
    string RecipientUserId,
    ContactBatchSelection Selection,
    ManualContactBatchAdmission Admission,
    string ManifestIdentity,
    long ManifestRevision,
    string Status,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    ManualContactBatchClaimResult? Claim,
    IReadOnlyList<ManualContactBatchSlot> Slots);

/// <summary>
/// Unless the caller passes them, DeliveryEvidence is "none" and VerifiedAtUtc is null; Envelope
/// may be null while EnvelopeDigest is always required.
/// </summary>
public sealed record ManualContactBatchSlot(
    int Index,
    string ClientTransferId,
    string TransferId,
    string State,
    long StateRevision,
    ManualContactBatchEnvelope? Envelope,
    string EnvelopeDigest,
    string DeliveryEvidence = "none",
    string? VerifiedAtUtc = null);

public sealed record ManualContactBatchClaimResult(
    string ServerClaimId,
    ContactBatchClaim Claim);
