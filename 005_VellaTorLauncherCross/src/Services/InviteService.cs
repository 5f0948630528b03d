using System;
using VellaTor.Core.Invites;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Folder invites on the relay. A join link has the relay's form
/// <c>{joinBase}/{inviteId}#secret={inviteSecret}[&amp;scope=account|contact]</c>; the inviting launcher may
/// append the folder-key wrap secret as <c>k={wrapSecret}</c>.
/// </summary>
public sealed partial class InviteService
{
    /// <summary>The parts of a join link the launcher needs: which invite, its secret and the key wrap secret.</summary>
    public sealed record ParsedInviteLink(string InviteId, string InviteSecret, string? WrapSecret);

    /// <summary>
    /// Reads a join link. False for anything that is not an absolute http(s) link whose last path segment
    /// names an invite and whose fragment (or query) carries its secret.
    /// </summary>
    public static bool TryParseInviteLink(string? link, out ParsedInviteLink? parsed)
    {
        parsed = InviteLinkBuilder.TryParseJoinUrl(link, out var inviteId, out var inviteSecret, out var wrapSecret)
            ? new ParsedInviteLink(inviteId, inviteSecret, wrapSecret)
            : null;
        return parsed is not null;
    }
}
