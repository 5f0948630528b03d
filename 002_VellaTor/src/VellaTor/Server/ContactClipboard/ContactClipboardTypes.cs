/*
 * Immutable records carry contact-clipboard offer data through the server: the outcome of an offer
 * operation, one page of offers, and a pending blob deletion with its attempt count.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Every member after Offer defaults to null unless the caller passes a value, so callers must
/// check for null before using them.
/// </summary>
internal sealed record ContactClipboardOfferResult(
    ContactClipboardOfferMutation Mutation,
    ContactClipboardOfferRecord Offer,
    byte[] ClaimToken = null,
    int? RetryAfterSeconds = null,
    string StagingWriterToken = null,
    string StagingBlobName = null);

internal sealed record ContactClipboardOfferPage(
    IReadOnlyList<ContactClipboardOfferRecord> Items,
    string NextCursor);

internal sealed record ContactClipboardDeletionObligation(
    string RelayDomain,
    Guid OfferId,
    string BlobName,
    long CiphertextLength,
    int AttemptCount,
    string StorageSessionId);
