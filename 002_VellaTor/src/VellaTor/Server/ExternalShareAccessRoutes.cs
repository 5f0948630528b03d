/*
 * Defines two immutable records for share-link lookups: one holds a link's stored details
 * (operation, fingerprint, status, plus optional file, timing, recipient, reason and token data),
 * and the other pairs a lookup disposition with an optional record and reason code.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed record ShareLinkLookupRecord(
    string OperationId,
    string Fingerprint,
    string Status,
    string? ActivityId = null,
    string? OriginalFileName = null,
    long? SizeBytes = null,
    string? ContentHash = null,
    int EncryptionVersion = 0,
    string? CreatedAtUtc = null,
    string? ExpiresAtUtc = null,
    string? RecipientEmail = null,
    string? ReasonCode = null,
    string? PublicToken = null);

/// <summary>
/// Record and ReasonCode default to null, so a result can carry only a disposition.
/// </summary>
internal sealed record ShareLinkLookupResult(
    ShareLinkLookupDisposition Disposition,
    ShareLinkLookupRecord? Record = null,
    string? ReasonCode = null);
