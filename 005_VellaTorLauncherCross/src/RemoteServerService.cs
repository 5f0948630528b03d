/*
 * Data shapes for pending invites: a nullable list of invites whose fields are all nullable
 * strings, with Scope defaulting to null.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

public sealed record PendingInvitesResponse(List<PendingInviteDto>? Invites);

public sealed record PendingInviteDto(string? InviteId, string? Email, string? ExpiresAtUtc, string? Status, string? Scope = null);
