/*
 * Filters a pending-invitation listing down to folder invitations. An invitation without a scope
 * is resolved through the preview callback, one at a time. Account invitations are skipped, and
 * any other scope or a failed lookup fails the whole result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

internal static class FolderInvitationInventory
{
    /// <summary>Keeps only invitations already proven to be folder invitations.</summary>
    internal static async Task<InviteResult<PendingInvitesResponse>> ResolveAsync(
        PendingInvitesResponse listing,
        Func<string, CancellationToken, Task<InviteResult<InvitePreviewResponse>>> preview,
        CancellationToken ct)
    {
        var folders = new List<PendingInviteDto>();
        foreach (var invitation in listing.Invites)
        {
            // Checked before each invitation, so cancellation stops between preview calls and
            // throws rather than returning a failure.
            ct.ThrowIfCancellationRequested();
            var scope = invitation.Scope;
            if (string.IsNullOrWhiteSpace(scope))
            {
                var resolved = await preview(invitation.InviteId, ct);
                if (!resolved.IsSuccess || resolved.Value is null)
                    return InviteResult<PendingInvitesResponse>.Fail(
                        resolved.FailureReason, resolved.ErrorMessage);
                scope = resolved.Value.Scope;
            }

            if (string.Equals(scope, "account", StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(scope, "folder", StringComparison.OrdinalIgnoreCase))
                return InviteResult<PendingInvitesResponse>.Fail(
                    InviteFailureReason.UnexpectedError, null);

            // Scope is stored as lowercase "folder", even when it matched with different casing.
            folders.Add(invitation with { Scope = "folder" });
        }

        return InviteResult<PendingInvitesResponse>.Ok(
            new PendingInvitesResponse(folders));
    }
}
