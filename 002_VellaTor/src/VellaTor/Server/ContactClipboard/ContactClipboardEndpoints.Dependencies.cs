/*
 * Shared settings and helpers for the contact clipboard endpoints: size limits for sealed content
 * and offer requests, two JSON serializer configurations, a mapping from directory key refusals to
 * 409 responses, and validation of device auto-grants. The two dependency records carry the
 * database path, relay domain, feature flags and handler delegates the endpoints need, with
 * optional notification and push callbacks that default to null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Crypto;
using VellaTor.Core.Storage;

namespace VellaTor.Server.ContactClipboard
{
    internal static partial class ContactClipboardEndpoints
    {
        /// <summary>
        /// AsyncLocal keeps the hook per async flow, so a hook set in one test does not reach
        /// concurrent requests.
        /// </summary>
        internal static readonly AsyncLocal<Func<string, DbConnection, DbTransaction, CancellationToken, Task>?> GrantTransactionTestHook = new();
        private static readonly TimeSpan StagingBlobIoTimeout = TimeSpan.FromMinutes(1);

        internal static readonly int MaxContentCiphertextBytes =
            ContactClipboardSealedEnvelope.MaxContentCiphertextLength(3u);
        /// <summary>
        /// The L suffix makes the sum a long, so adding the fixed allowance cannot overflow int.
        /// </summary>
        internal static readonly long MaxOfferRequestBytes = MaxContentCiphertextBytes + 65024L;
        /// <summary>
        /// Strict wire parsing: property names must match case exactly, and any unknown property
        /// fails deserialization.
        /// </summary>
        private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
        /// <summary>
        /// Lenient web defaults: camelCase names, matched without regard to case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private static IResult TypedKeyRefusal(ContactClipboardDirectoryResult result)
        {
            // Any other refusal value, including null, yields null so the caller can go on.
            // Timestamps use round-trip "O" format in UTC and are null when unset.
            return result.OrphanRekeyRefusal switch
            {
                "cooldown" => Results.Json(new Dictionary<string, object?> { ["code"] = OrphanRekeyCooldownCode, ["retryable"] = false, [OrphanRekeyAvailableAtField] = result.OrphanRekeyAvailableAtUtc?.UtcDateTime.ToString("O") }, statusCode: StatusCodes.Status409Conflict),
                "contact_keys_quarantined" => Results.Json(new Dictionary<string, object?> { ["code"] = "contact_keys_quarantined", ["retryable"] = false, ["quarantineEndsAtUtc"] = result.QuarantineEndsAtUtc?.UtcDateTime.ToString("O") }, statusCode: StatusCodes.Status409Conflict),
                "contact_key_reset_requires_holder" => Error(StatusCodes.Status409Conflict, "contact_key_reset_requires_holder", false),
                _ => null,
            };
        }
        /// <summary>
        /// Accepts a grant only if the join request id parses, the granting device is the calling
        /// device, and the grant's joining device is not the caller.
        /// </summary>
        internal static bool TryParseAutoGrant(ContactClipboardDeviceGrantWire payload, string relayDomain, string callerDeviceId, out ContactClipboardDeviceGrantEnvelope? result)
        {
            result = null;
            // Ordinal comparison, so device ids that differ only in case count as different.
            if (payload is null || !TryParseJoinRequestId(payload.JoinRequestId, out var canonicalJoinRequestId) || !string.Equals(payload.GrantingDeviceId, callerDeviceId, StringComparison.Ordinal))
            {
                return false;
            }
            // `with` builds a copy whose join request id is rewritten to its canonical text before
            // the full grant parse.
            var normalized = payload with { JoinRequestId = ContactClipboardCanonical.ParticipantIdText(canonicalJoinRequestId) };
            // Short-circuit && runs the joining-device check only after TryParseGrant succeeds.
            return TryParseGrant(normalized, relayDomain, canonicalJoinRequestId, out result)
                && !string.Equals(result!.Transcript.JoiningDeviceId, callerDeviceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Notification callbacks are optional and default to null.
        /// </summary>
        internal sealed record Dependencies(
            string MetadataDbPath,
            string RelayDomain,
            string DeviceIdHeaderName,
            bool DirectoryReady,
            bool ContactDirectoryEnabled,
            RequireBearerSessionHandler RequireBearerSession,
            RegisterJoinTargetHandler RegisterJoinTarget,
            AutoSubscribeJoinTargetHandler AutoSubscribeJoinTarget,
            Func<string, string, DateTimeOffset, Task>? NotifyOrphanRekey = null,
            Func<string, string, IReadOnlyList<string>, DateTimeOffset, Task>? NotifyAutoGrant = null,
            Func<string, string, string, DateTimeOffset, Task>? NotifyKeyChange = null);
        internal sealed partial record OfferDependencies(
            string MetadataDbPath, string RelayDomain, string DeviceIdHeaderName, bool Enabled, long MaxTotalStagedBytes, IBlobStorage BlobStorage,
            QuotaReservationLedger UserQuotaLedger, StagedCapReservationLedger StagedCapLedger, UploadScratchReservationFactory UploadScratchReservationFactory,
            RequireBearerSessionHandler RequireBearerSession, GetUserByIdHandler GetUserById, GetUserBytesHandler GetUserQuotaBytes, GetUserBytesHandler GetUserShareLinkBytes, GetEffectiveQuotaHandler GetEffectiveQuotaBytes, GetGlobalBytesHandler GetGlobalCommittedPayloadBytes,
            VellaTor.Core.Push.IPushSender? PushSender = null,
            Func<string, string, string, Task<IReadOnlyList<string>>>? GetUserDevicesWithPushTokens = null,
            Action<Exception, string>? ReportPushFailure = null, LifecycleLedgerService? LifecycleLedger = null);
    }
}
