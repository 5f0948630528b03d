/*
 * Declares immutable positional records that carry the input of requests about users, folders,
 * subscriptions, scopes, end-to-end encryption and invites, with nullable members and defaulted
 * parameters marking values a caller may leave out.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using FastRsync.Delta;
using FastRsync.Signature;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Web;
using Microsoft.AspNetCore.Http.Extensions;
using System.Net.Mail;
using Microsoft.Extensions.Primitives;
using System.IO.Compression;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Npgsql;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;

internal sealed record UpsertUserRequest(
    string UserId,
    string? Email,
    string? DisplayName,
    string? Plan,
    long? RelayQuotaBytes);

internal sealed record CreateFolderRequest(
    string FolderId,
    string UserId,
    string DisplayName,
    string? SourceDeviceId = null);

/// <summary>
/// Enabled is a nullable bool, so a request can carry true, false or no value at all.
/// </summary>
internal sealed record FolderSubscriptionRequest(
    bool? Enabled);

internal sealed record FolderScopeRequest(
    string DefaultScope,
    string? DisplayName = null);

internal sealed record FolderE2eRequest(
    bool? Enabled);

/// <summary>
/// Scope and Role are plain strings, so the record itself puts no limit on their values.
/// </summary>
internal sealed record CreateInviteRequest(
    string FolderId,
    string CreatedByDeviceId,
    string CreatedByDeviceName,
    int? ExpiresInMinutes,
    string? Email = null,
    string? E2eFolderKeyCiphertext = null,
    string? E2eFolderKeyNonce = null,
    string? Scope = null,
    string? Role = null);

/// <summary>
/// Both Ciphertext and Nonce are required here, unlike the optional key pair in
/// CreateInviteRequest.
/// </summary>
internal sealed record SetInviteEnvelopeRequest(
    string Ciphertext,
    string Nonce);
