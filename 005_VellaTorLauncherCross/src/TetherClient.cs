/*
 * Declares the JSON request and response shapes for pending join requests and for revoking invites
 * and devices, using JsonPropertyName attributes to bind each property to its JSON key.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The property Requests binds to the JSON key joinRequests, so renaming the property leaves the
/// wire format unchanged.
/// </summary>
public sealed record PendingJoinRequestsResponse(
    [property: JsonPropertyName("joinRequests")] IReadOnlyList<PendingJoinRequest> Requests);

sealed record class RevokeInviteRequest([property: JsonPropertyName("reason")] string? Reason);

public sealed record RevokeInviteResponse(
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("inviteId")] string? InviteId);

sealed record RevokeDeviceRequest(
    [property: JsonPropertyName("reason")] string? Reason);
