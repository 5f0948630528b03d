/*
 * Declares immutable positional records for invite data, the outcome of resolving an invite, and
 * per-receiver clipboard applied or skipped reports; they hold no logic beyond value equality and
 * their defaults.
 */
using System;
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core;

namespace RelayServer.Data;

/// <summary>
/// Every parameter after ConsumedAtUtc has a default, so a positional construction may stop at
/// ConsumedAtUtc.
/// </summary>
internal sealed record InviteRecord(
	string Id,
	string FolderId,
	string CreatedByDeviceId,
	string CreatedByDeviceName,
	string InviteSecretHash,
	DateTimeOffset ExpiresAtUtc,
	DateTimeOffset? ConsumedAtUtc,
	DateTimeOffset? RevokedAtUtc = null,
	string FolderDisplayName = "",
	string? Email = null,
	string? E2eFolderKeyCiphertext = null,
	string? E2eFolderKeyNonce = null,
	string? AccountUserId = null,
	string ShortCodeHash = "",
	string Role = "member",
	string? CreatedByUserId = null,
	string Scope = "folder",
	bool ServerAgentEnroll = false);

/// <summary>
/// Invite is nullable, so a resolution can carry a Status with no record attached.
/// </summary>
internal sealed record InviteResolution(string Status, InviteRecord? Invite);

/// <summary>
/// AppliedFormat is null when a caller omits it.
/// </summary>
internal sealed record ClipboardAppliedRequest(
	long EventId,
	string ReceiverPlatform,
	string ReceiverDeviceId,
	string ContentType,
	string? AppliedFormat = null);

internal sealed record ClipboardSkippedRequest(
	long EventId,
	string ReceiverPlatform,
	string ReceiverDeviceId,
	string Reason);
