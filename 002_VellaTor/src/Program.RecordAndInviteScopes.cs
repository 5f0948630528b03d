/*
 * Small predicates and state holders support package, file-record and invite handling. The record
 * filter and id matchers test slices and records against captured ids. The invite scopes carry
 * state between steps of the consume path, including a claim time and invite id that are recorded
 * once a guarded claim succeeds. They also build the conflict results returned when a block
 * between accounts or a lost claim stops the consume.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Npgsql;
using Serilog;
using VellaTor.Core.Accounts;
using VellaTor.Core.Contact;
using VellaTor.Core.Data;
using VellaTor.Core.Push;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
    private sealed partial class PackageRecordFilter
    {
        /// <summary>
        /// Keeps a slice only when its record id is not in invalidPackageRecords; IsInvalidRecord
        /// is the inverse test on a record's Id.
        /// </summary>
        internal bool IsValidSlice(PackageSlice slice)
        {
            return !invalidPackageRecords.Contains(slice.RecordId);
        }

        internal bool IsInvalidRecord(FileRecord record)
        {
            return invalidPackageRecords.Contains(record.Id);
        }
    }

    /// <summary>
    /// Compares with ==, which for strings is ordinal and case-sensitive.
    /// </summary>
    private sealed class FileRecordIdMatcher
    {
        public string id = null!;

        internal bool MatchesId(FileRecord candidate)
        {
            return candidate.Id == id;
        }
    }

    /// <summary>
    /// Same test as FileRecordIdMatcher: an exact, case-sensitive id match.
    /// </summary>
    private sealed class FileRecordIdLookup
    {
        public string id = null!;

        internal bool MatchesId(FileRecord x)
        {
            return x.Id == id;
        }
    }

    private sealed class InviteConsumeScope
    {
        public string inviteId = null!;
        public DateTimeOffset? heldConsumeClaim;
        public string? heldConsumeClaimInviteId;
        public AuthAccessValidation consumeBearerSession = null!;
        public RouteScope routes = null!;

        /// <summary>
        /// Adds an informational breadcrumb, then returns 409 with code contact_unavailable and the
        /// invite id.
        /// </summary>
        internal IResult ContactUnavailable()
        {
            Telemetry.AddBreadcrumb("/invites/consume refused a contact invite: a block exists between the two accounts.", "server-invite", Sentry.BreadcrumbLevel.Info);
            return Results.Conflict(new { error = "contact_unavailable", code = "contact_unavailable", inviteId });
        }

        /// <summary>
        /// Re-checks the bearer session inside the insert's own transaction; true means access is
        /// no longer valid and the insert must be refused.
        /// </summary>
        internal async Task<bool> RejectsInsertAsync(System.Data.Common.DbConnection insertDb, System.Data.Common.DbTransaction insertTx)
        {
            var valid = await IsAccessStillValidAsync(insertDb, insertTx, consumeBearerSession);
            return !valid;
        }
    }

    private sealed class InviteClaimScope
    {
        public InviteResolution resolution = null!;
        public InviteRecord consumed = null!;
        public InviteConsumeScope consume = null!;

        internal bool IsInviteCreator(ContactRecord c)
        {
            return string.Equals(c.ContactUserId, resolution.Invite.CreatedByUserId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null when the claim succeeds and records the claimed time and invite id on
        /// consume for later steps; otherwise it re-reads the invite and returns 409, with
        /// already_used if the invite still exists unrevoked and invite_revoked if it is revoked or
        /// missing.
        /// </summary>
        internal async Task<IResult?> ClaimConsumeAsync()
        {
            // consumed.ConsumedAtUtc must be set here; reading Value on an empty nullable throws
            // InvalidOperationException.
            var claimed = await TryClaimInviteConsumeAsync(consume.routes.metadataDbPath, consumed.Id, consumed.ConsumedAtUtc!.Value);
            if (claimed)
            {
                consume.heldConsumeClaim = consumed.ConsumedAtUtc.Value;
                consume.heldConsumeClaimInviteId = consumed.Id;
                return null;
            }
            var current = await GetInviteAsync(consume.routes.metadataDbPath, consumed.Id);
            Telemetry.CaptureNotice("/invites/consume lost its guarded claim: the invite was revoked or consumed after validation.", "server-membership", new[] { "invite-consume-claim-lost" });
            if (current is not null && !current.RevokedAtUtc.HasValue)
            {
                return Results.Conflict(new { error = InviteErrorMessage("already_used"), code = "already_used", inviteId = consume.inviteId });
            }
            return Results.Conflict(new { error = "invite_revoked", code = "invite_revoked", inviteId = consume.inviteId });
        }
    }
}
