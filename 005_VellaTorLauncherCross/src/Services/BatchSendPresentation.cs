using VellaTor.Core.Localization;
using VellaTor.Core.Quota;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Values and interpretations shared by batch Activity presentation and reads.</summary>
internal static partial class BatchSendPresentation
{
    // Product and local-only traffic values. Unknown remote wire traffic renders generically.
    internal const string DailyLimitCode = "transfer_daily_limit_reached";
    internal const string CancelAfterCommitAttemptCode = "cancel_after_commit_attempt";

    internal const string CancelOfflineCode = "cancel_offline";

    /// <summary>True when the attempt ended before its first upload could start.</summary>
    internal static bool RefusedBeforeAdmission(BatchSendOperationSnapshot batch) =>
        batch.Phase == "FailedTerminal" &&
        batch.RemoteBatchId == null &&
        (!batch.CreateIntentRecorded || batch.LastErrorCode == DailyLimitCode);

    /// <summary>True between requesting cancellation and its final outcome — no further files uploaded.</summary>
    internal static bool AwaitingCancelledOutcome(BatchSendOperationSnapshot batch) =>
        batch.CancelIntent && !batch.IsTerminal && !batch.CommitConfirmedAtUtc.HasValue
        && batch.LastErrorCode == CancelAfterCommitAttemptCode;

    /// <summary>
    /// A cancel sent while offline is marked as being retried, so the line does not look stalled.
    /// </summary>
    private static string CancellingText(BatchSendOperationSnapshot batch) =>
        AwaitingCancelledOutcome(batch)
            ? PhaseText("Committing")
            : batch.LastErrorCode == CancelOfflineCode
                ? Loc.T("Send_BatchCancelling") + " · " + Loc.T("Send_BatchCancelRetrying")
                : Loc.T("Send_BatchCancelling");

    /// <summary>Wording for the foreground panel when it resolves with the batch still alive: the
    /// progress page must not keep claiming a cancellation is underway once the foreground driver
    /// has relinquished it, but a remote outcome established meanwhile must still surface.</summary>
    internal static (string Text, bool Cancelled) ForegroundRelease(BatchSendOperationSnapshot batch)
    {
        if (batch.Phase == "Cancelled")
        {
            return (Loc.T("Main_UploadCancelled"), true);
        }
        // A cancellation that has not settled reads as cancelled. The exception is when the commit
        // attempt was already sent, in which case the outcome is still being confirmed.
        if (batch.CancelIntent && !batch.IsTerminal && !batch.CommitConfirmedAtUtc.HasValue)
        {
            return batch.LastErrorCode == CancelAfterCommitAttemptCode
                ? (PhaseText("Committing"), false)
                : (Loc.T("Main_UploadCancelled"), true);
        }
        return (StatusText(batch), false);
    }

    /// <summary>Why an attempt has ended for reasons the sender must act on.</summary>
    internal static TransferRefusal? Refusal(BatchSendOperationSnapshot batch)
    {
        // Instances awaiting their own convergence or an intended follow-up report machine
        // phases, never a per-contact verdict.
        if (batch.CancelIntent || batch.RecallIntent || batch.CommitConfirmedAtUtc.HasValue
            || batch.NextRetryAtUtc.HasValue
            || batch.Phase is not ("OutcomeUnknown" or "Paused" or "FailedTerminal"))
        {
            return null;
        }
        return TransferRefusal.FromCode(batch.LastErrorCode);
    }

    private static TransferRefusal? PendingRefusal(BatchSendOperationSnapshot batch)
    {
        if (batch.CancelIntent || batch.RecallIntent || batch.CommitConfirmedAtUtc.HasValue
            || !batch.NextRetryAtUtc.HasValue || batch.Phase != "OutcomeUnknown")
        {
            return null;
        }
        // A handoff whose answer has not been obtained yet may be about to deliver wrapped keys;
        // the sender must see why nothing is moving.
        return TransferRefusal.FromCode(batch.LastErrorCode);
    }

    /// <summary>
    /// Only contact routes that are failed or paused and not being cancelled, recalled or committed
    /// can report a changed contact key.
    /// </summary>
    internal static bool ContactKeyChanged(BatchSendOperationSnapshot batch)
        => batch.RouteKind == "contact-account" && !batch.CancelIntent && !batch.RecallIntent
           && !batch.CommitConfirmedAtUtc.HasValue
           && batch.Phase is "FailedTerminal" or "Paused"
           && ManualTransferE2eRefusal.IsContactKeyChanged(batch.LastErrorCode);

    /// <summary>
    /// The key counts as confirmed only if the confirmation is no earlier than the last attempt, or
    /// than creation when there was no attempt.
    /// </summary>
    internal static bool KeyConfirmedSince(
        BatchSendOperationSnapshot batch,
        DateTimeOffset? keyConfirmedAt)
        => keyConfirmedAt is { } value && ContactKeyChanged(batch)
           && (batch.LastAttemptAtUtc ?? batch.CreatedAtUtc) <= value;

    private static string? RefusalCause(
        BatchSendOperationSnapshot batch,
        bool keyConfirmed = false)
    {
        if (keyConfirmed)
        {
            // A paused batch gives no cause once the key is accepted, since resuming is still up
            // to the sender.
            return batch.Phase != "Paused" ? Loc.T("ContactSecurity_KeyAccepted") : null;
        }
        if (ContactKeyChanged(batch))
        {
            return Loc.T("ManualE2e_ContactKeyChanged");
        }
        return (Refusal(batch) ?? PendingRefusal(batch)) is { } refusal
            ? refusal.CauseText()
            : null;
    }

    /// <summary>Receiver-specific readings of the receiver-free daily-limit stop.</summary>
    internal static string StatusText(
        BatchSendOperationSnapshot batch,
        bool keyConfirmed = false)
    {
        // The daily-limit stop is checked first, so it overrides key and refusal wording.
        if (batch.Phase == "FailedTerminal" && batch.LastErrorCode == DailyLimitCode)
        {
            return DailyLimitText(batch.Items.Count);
        }
        if (keyConfirmed)
        {
            return batch.Phase != "Paused"
                ? Loc.T("ContactSecurity_KeyAccepted")
                : PhaseText(batch.Phase);
        }
        if (ContactKeyChanged(batch))
        {
            return Loc.T("ManualE2e_ContactKeyChanged");
        }
        if (Refusal(batch) is { } refusal)
        {
            return refusal.StatusText();
        }
        // A pending refusal is appended to the progress wording rather than replacing it, because
        // a retry is still scheduled.
        return PendingRefusal(batch) is { } pending
            ? ProgressPhaseText(batch) + " · " + pending.CauseText()
            : ProgressPhaseText(batch);
    }

    /// <summary>Activity's file-driven counter: items whose own file has already gone out.</summary>
    internal static int UploadedCount(BatchSendOperationSnapshot batch) =>
        batch.Items.Count(static item => item.UploadState == "uploaded");

    /// <summary>
    /// The uploaded counter is shown only for multi-file uploads; a single file uses the plain
    /// phase wording.
    /// </summary>
    internal static string ProgressPhaseText(BatchSendOperationSnapshot batch)
        => batch.Phase == "Uploading" && batch.Items.Count > 1
            ? Loc.TF("Send_BatchUploadingCount", UploadedCount(batch), batch.Items.Count)
            : WaitingOnReceiverKeyStore(batch)
                ? ReceiverKeyStoreText(batch.Destination.DisplayName)
                : PhaseText(batch.Phase);

    /// <summary>True when the item is parked because the signed-in key blocks read-only reception.</summary>
    internal static bool WaitingOnReceiverKeyStore(BatchSendOperationSnapshot batch)
        => batch.ReceiverKeyStoreBlocked && batch.Phase == "WaitingForDevice"
            && batch.RouteKind == "own-device";

    /// <summary>The contact key-store marker folded into one verified roster read — only while the
    /// recipient's offer is still unstored, and only until an offer authenticates, which clears the
    /// marker. <paramref name="rosterBlocked"/> is evaluated against the exact ownership tuple.</summary>
    internal static BatchSendOperationSnapshot WithRosterKeyStore(
        BatchSendOperationSnapshot batch,
        bool rosterBlocked)
        => rosterBlocked && !batch.ReceiverKeyStoreBlocked && !batch.RemoteRevision.HasValue
            && batch.RouteKind == "own-device"
            ? batch with { ReceiverKeyStoreBlocked = true }
            : batch;

    /// <summary>
    /// The batch as the send panel shows it for the live roster: the receiver's key-store block is
    /// folded in only while the receiver is not known to be offline (an offline receiver waits to be
    /// reachable, not for its keys).
    /// </summary>
    internal static BatchSendOperationSnapshot ForDisplay(
        BatchSendOperationSnapshot batch,
        bool rosterKeyStoreBlocked,
        bool receiverKnownOffline)
        => WithRosterKeyStore(batch, rosterKeyStoreBlocked && !receiverKnownOffline);

    /// <summary>True only while a flight's picture names a peer known to be offline. A picture that
    /// says neither is tracking nor the receiver not being tracked — it simply has not been fetched
    /// yet — so it reads as the state it actually is rather than naming nobody.</summary>
    internal static bool ReceiverKnownOffline(
        bool isOnline,
        string statusLabel,
        string statusText,
        string receiverName)
        => !isOnline
           && !string.Equals(statusLabel, "UNKNOWN", StringComparison.Ordinal)
           // A picture that names no status or no receiver has nothing to reword the line with.
           && !string.IsNullOrWhiteSpace(receiverName)
           && !string.IsNullOrWhiteSpace(statusText);

    /// <summary>The batch's own reading, when it disagrees with a flight line the driver has since
    /// released. That driver when it outlives the parked item's own signal: a single item moves
    /// files only while that signal stays parked, so the queue keeps the line current for as long
    /// as it owns the item. <paramref name="shownKeyStore"/> is whether the overridden line was the
    /// item's own key-store marker rather than one a picture spoke through.</summary>
    internal static string? ReleasedRewording(
        BatchSendOperationSnapshot batch,
        string shownText,
        bool panelUntouched,
        bool shownKeyStore = true)
    {
        // A cancelled batch, or a panel the user has changed, keeps its shown line.
        if (!panelUntouched || batch.Phase == "Cancelled")
        {
            return null;
        }
        // A line the item itself promised — the key-store marker of a parked own-device item —
        // only gives way to another statement the item itself makes.
        if (!shownKeyStore && !WaitingOnReceiverKeyStore(batch))
        {
            return null;
        }
        var fresh = StatusText(batch);
        // Null means the shown line is still current, so nothing needs rewording.
        return string.Equals(fresh, shownText, StringComparison.Ordinal) ? null : fresh;
    }

    /// <summary>Whether the foreground driver should be holding this item versus having released it
    /// to the queue: an own-device item that is parked — no delivery route ready, or behind its
    /// peer's receiving settings. Contact items are awaiting an invitation, not a moment.</summary>
    internal static bool TracksReleasedLine(BatchSendOperationSnapshot batch, bool stopped)
        => !stopped && batch.RouteKind == "own-device" && batch.Phase == "WaitingForDevice";

    /// <summary>That statement with the device named, which the row reconstructed from storage
    /// cannot know, and <see cref="Loc.T"/> for its anonymous sibling, so a receiver still held in
    /// its roster is not misnamed.</summary>
    internal static string ReceiverKeyStoreText(string? deviceName) =>
        string.IsNullOrWhiteSpace(deviceName)
            ? Loc.T("Transfers_Status_WaitingForDeviceKeysUnnamed")
            : Loc.TF("Transfers_Status_WaitingForDeviceKeys", deviceName);

    /// <summary>A batch's designed history shape: members state their truth through the item's own
    /// terms — delivered, turned away, not delivered — instead of one member's route state being
    /// borrowed as though every member shared it (a declined contact must not surface as a
    /// device-only "waiting for device" line on a delivered pair).</summary>
    internal static TransferViewModel Row(
        BatchSendOperationSnapshot batch,
        DateTimeOffset? keyConfirmedAt = null)
        => Row(batch, DateTimeOffset.UtcNow, keyConfirmedAt);

    /// <summary>The live local execution is the sender's freshest truth about its own batch: the
    /// durable history observation of the same flight can lag behind it by one transition (the
    /// final per-item relay read is saved in the same write as the settled queue). Until that
    /// observation has caught up, Activity must not render the already-delivered counter with the
    /// still-unsettled route of the parked remainder — a voice-only test device otherwise reads
    /// "waiting for the device to be reachable" and then, once the observation lands,
    /// "destination delivery confirmed" beside "not delivered" without any surface announcing the
    /// change. The durable observation wins again exactly when its own settlement is at least as
    /// new as the local evidence: a batch that stopped outside this foreground keeps advancing in
    /// the relay, and its own later evidence must not be mislabelled "client-stopped" here.</summary>
    internal static TransferViewModel WithFreshDelivery(
        BatchSendOperationSnapshot batch,
        TransferViewModel? remote,
        DateTimeOffset? keyConfirmedAt = null)
    {
        var row = Row(batch, keyConfirmedAt);
        // The remote row replaces local children only for a committed, non-terminal batch that is
        // parked or receiving, or paused by a stopped observation. It must also have the same
        // history identity and child count.
        if (remote is null || batch.IsTerminal || !batch.CommitConfirmedAtUtc.HasValue
            || (batch.Phase is not ("WaitingForDevice" or "WaitingForAccept" or "Receiving")
                && !(batch.Phase == "Paused" && batch.LastErrorCode == "observation_stopped"))
            || remote.BatchHistoryIdentity != row.BatchHistoryIdentity
            || remote.Children.Count != row.Children.Count)
        {
            return row;
        }
        var localDelivered = row.Children.Count(static item =>
            item.BatchStatus == TransferActivityStatus.Delivered);
        var remoteDelivered = remote.Children.Count(static item =>
            item.BatchStatus == TransferActivityStatus.Delivered);
        // Remote evidence wins only when it reports strictly more delivered items. Equal or fewer
        // counts keep the local reading.
        if (remoteDelivered <= localDelivered)
        {
            return row;
        }
        row.Children = remote.Children;
        row.BatchStatus = remote.BatchStatus;
        row.BatchStatusText = remote.BatchStatusText;
        // Recall stays allowed only if both readings allow it.
        row.CanRecallBatch = row.CanRecallBatch && remote.CanRecallBatch;
        // Once every child is delivered, stop and resume no longer apply.
        if (remoteDelivered == remote.Children.Count)
        {
            row.CanStopBatch = false;
            row.CanResumeBatch = false;
        }
        return row.WithLocalizedText(row =>
        {
            remote.RelocalizeDerivedText();
            row.FileName = Loc.TF("Send_BatchHistoryTitle", row.Children.Count);
            row.BatchStatusText = remote.BatchStatusText;
        });
    }

    internal static IEnumerable<TransferViewModel> WithoutRecipientTwins(
        IReadOnlyList<TransferViewModel> rows)
    {
        // Identities of batches this device received through a non-account row. Account-batch rows
        // matching one of these are dropped as duplicates of that recipient row.
        var received = rows.Where(static row =>
                row.Direction == TransferDirection.Received
                && !row.Id.StartsWith("account-batch:", StringComparison.Ordinal)
                && row.BatchHistoryIdentity is not null)
            .Select(static row => row.BatchHistoryIdentity!)
            .ToHashSet(StringComparer.Ordinal);
        return rows.Where(row => row.Id.StartsWith("account-batch:", StringComparison.Ordinal) is false
                                 || row.BatchHistoryIdentity is not { } identity
                                 || received.Contains(identity) is false);
    }

    internal static TransferViewModel AccountHistoryRow(
        ManualBatchRecoveryLookup batch,
        Func<string> counterpart,
        string? currentDeviceId = null)
        => AccountHistoryRow(batch, counterpart, DateTimeOffset.UtcNow, currentDeviceId);

    internal static TransferViewModel AccountHistoryRow(
        ManualBatchRecoveryLookup batch,
        Func<string> counterpart,
        string deviceId,
        DateTimeOffset observedAt)
        => AccountHistoryRow(batch, counterpart, observedAt, deviceId);

    internal static TransferViewModel AccountHistoryRow(
        ManualBatchRecoveryLookup batch,
        Func<string> counterpart,
        DateTimeOffset now,
        string? currentDeviceId = null)
    {
        // A null slot list or any null slot is rejected before the membership checks below, which
        // would otherwise dereference it.
        if (batch?.Slots is null || batch.Slots.Any(static slot => slot is null))
        {
            throw new InvalidDataException("Invalid history membership.");
        }
        // Only version-1 lookups of a found batch with 2 to 100 slots are accepted. Slot indexes
        // must be exactly 0..n-1 once sorted, so duplicates or gaps such as 0,1,3 throw. The slot
        // count must also equal the original item count.
        if (batch.LookupVersion != 1 || batch.Outcome != "found" || batch.BatchId is null
            || batch.Route is not ("own-device" or "contact-account")
            || batch.Slots.Count is < 2 or > 100
            || batch.OriginalItemCount != batch.Slots.Count
            || batch.Slots.OrderBy(static slot => slot.Index)
                .Where((slot, index) => slot.Index != index).Any())
        {
            // Activity membership cannot otherwise rest on client-supplied joins or completeness.
            throw new InvalidDataException("Invalid history batch membership.");
        }
        // With no current device the row reads as Sent. Receiver is checked before sender, so a
        // batch naming this device on both sides shows as Received.
        var direction = currentDeviceId is null ? TransferDirection.Sent
            : batch.ReceiverDeviceId == currentDeviceId ? TransferDirection.Received
            : batch.SenderDeviceId == currentDeviceId ? TransferDirection.Sent
            : TransferDirection.Other;
        // An unparseable creation time falls back to MinValue, which also serves as the marker
        // that no expiry can be derived from it.
        var created = DateTimeOffset.TryParse(batch.CreatedAtUtc, out var createdValue)
            ? createdValue : DateTimeOffset.MinValue;
        // An explicit expiry wins. Otherwise it is seven days after commit, or seven days after
        // creation, or null when neither parses. For example, a commit at 10:00 UTC on day 1 gives
        // an expiry at 10:00 on day 8.
        var deliveryExpiry = string.IsNullOrWhiteSpace(batch.ExpiresAtUtc)
            ? (DateTimeOffset.TryParse(batch.CommittedAtUtc, out var committed)
                ? committed.AddDays(7).ToString("O")
                : (created == DateTimeOffset.MinValue ? null : created.AddDays(7).ToString("O")))
            : batch.ExpiresAtUtc;
        // Only batches still in flight can expire here. A declined or recalled batch keeps its own
        // state even after the deadline passes.
        var expired = IsExpired(deliveryExpiry, now)
            && batch.State is "committed" or "offered" or "accepted" or "receiving";
        var children = batch.Slots.OrderBy(static slot => slot.Index).Select(slot =>
        {
            var length = PlainLength(slot.SizeBytes);
            // Explicit slot states win over batch expiry. A delivery counts as Delivered only with
            // a relay-verified receipt; otherwise it shows as awaiting confirmation.
            var state = slot.State switch
            {
                "delivered" when slot.DeliveryEvidence == "relay-verified-receipt" => TransferActivityStatus.Delivered,
                "delivered" => TransferActivityStatus.ConfirmationPending,
                "declined" => TransferActivityStatus.Declined,
                "expired" => TransferActivityStatus.Expired,
                "withdrawn" or "recalled" => TransferActivityStatus.Withdrawn,
                "storage_lost" => TransferActivityStatus.NotDelivered,
                _ when expired => TransferActivityStatus.Expired,
                _ => TransferActivityStatus.Waiting,
            };
            return new TransferViewModel
            {
                Id = $"account-batch-item:{batch.Route}:{batch.BatchId}:{slot.Index}",
                Direction = direction,
                SizeBytes = length,
                SizeText = length is { } rendered ? LauncherHelpers.FormatSize(rendered) : "",
                CreatedAtUtc = created,
                ClipboardEncrypted = true,
                BatchStatus = state,
            }.WithLocalizedText(row =>
            {
                row.FileName = slot.FileName ?? Loc.T("Send_File");
                row.DeviceName = counterpart();
            });
        }).ToArray();
        // Only verified deliveries count. ConfirmationPending children do not raise the delivered
        // count or make the batch partial.
        var delivered = children.Count(child => child.BatchStatus == TransferActivityStatus.Delivered);
        // The total size is shown only when every child's size is known. One unknown child blanks
        // the whole total rather than understating it.
        var sizes = children.All(child => child.SizeBytes.HasValue)
            ? children.Sum(child => child.SizeBytes!.Value) : (long?)null;
        var row = new TransferViewModel
        {
            Id = $"account-batch:{batch.Route}:{batch.BatchId}",
            Direction = direction,
            SizeBytes = sizes,
            SizeText = sizes is { } total ? LauncherHelpers.FormatSize(total) : "",
            CreatedAtUtc = created,
            TimeAgo = LauncherHelpers.FormatTimeAgo(created),
            Children = children,
            ClipboardEncrypted = true,
            BatchRemoteId = batch.BatchId,
            BatchHistoryIdentity = $"{batch.Route}:{batch.BatchId}",
            BatchStatus = delivered == children.Length && children.Length > 0
                ? TransferActivityStatus.Delivered
                : (delivered > 0 ? TransferActivityStatus.PartiallyReceived
                : (expired && batch.State is "committed" or "offered" or "accepted" or "receiving"
                    ? TransferActivityStatus.Expired
                : batch.State switch
                {
                    "declined" => TransferActivityStatus.Declined,
                    "recalled" or "cancelled" => TransferActivityStatus.Withdrawn,
                    "expired" => TransferActivityStatus.Expired,
                    "revoked" or "invalidated" => TransferActivityStatus.Failed,
                    _ => TransferActivityStatus.Waiting,
                })),
            CanRecallBatch = !expired && direction != TransferDirection.Received
                && delivered < children.Length
                && batch.State is "committed" or "offered" or "accepted" or "receiving",
        };
        return row.WithLocalizedText(row =>
        {
            row.FileName = Loc.TF("Send_BatchHistoryTitle", children.Length);
            row.DeviceName = counterpart();
            row.BatchStatusText = WithExpiry(Loc.TF("Send_BatchDeliveredCount", delivered, children.Length)
                    + (expired && delivered < children.Length ? " · " + Loc.T("Transfers_Outcome_Expired") : ""),
                delivered < children.Length && batch.State is "committed" or "offered" or "accepted" or "receiving",
                deliveryExpiry,
                now);
            row.DetailsText = Loc.T(currentDeviceId is null
                ? "Send_BatchOtherDeviceHistory"
                : "Send_BatchAccountHistoryDetails");
        });
    }

    private static string WithExpiry(
        string text,
        bool waiting,
        string? expiresAtUtc,
        DateTimeOffset now)
    {
        // Only undelivered in-flight batches get a countdown appended. An empty or already-expired
        // countdown is dropped, because expiry is stated separately.
        if (!waiting)
        {
            return text;
        }
        var remaining = ContactOfferPresentation.FormatExpiry(expiresAtUtc, now);
        return remaining.Length is 0 || remaining == Loc.T("Transfers_Offers_Expired")
            ? text
            : text + " · " + remaining;
    }

    internal static bool IsExpired(string? expiresAtUtc)
        => IsExpired(expiresAtUtc, DateTimeOffset.UtcNow);

    private static bool IsExpired(string? expiresAtUtc, DateTimeOffset now)
        => DateTimeOffset.TryParse(expiresAtUtc, out var expires) && expires <= now;

    private static long? PlainLength(long? wire)
    {
        // Wire lengths outside this range are rejected before searching: below 41 nothing maps,
        // and above the wire length of a 1 GiB member the result is never a valid plain size. A
        // null size also yields null, so the parent row's total becomes unknown.
        if (wire is null or < 41 or > 1_073_807_360)
        {
            return null;
        }
        // Members are at most 1 GiB; the inverse of the batch transport envelope is an O(log n)
        // bounded EncryptedBlob length search rather than metadata outside the encrypted card.
        for (long low = 0, high = 1_073_741_824; low <= high;)
        {
            // Midpoint is computed as low plus half the gap so the sum cannot overflow. The search
            // assumes WireLength grows strictly with the plain length; otherwise it could skip the
            // match.
            var mid = low + ((high - low) / 2);
            var mapped = ManualTransferBatchLimits.WireLength(mid);
            if (mapped == wire)
            {
                return mid;
            }
            if (mapped < wire)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        // A wire length that no plain length maps onto exactly is treated as unknown rather than
        // rounded to a neighbour.
        return null;
    }

    internal static string PhaseText(string phase) => Loc.T(phase switch
    {
        "Initial" or "Fingerprinted" => "Send_BatchChecking",
        "Prepared" or "Creating" => "Send_BatchPreparing",
        "Uploading" => "Send_BatchUploading",
        "Committing" or "OutcomeUnknown" => "Send_BatchConfirming",
        "WaitingForDevice" => "Send_BatchWaitingDevice",
        "WaitingForAccept" => "Send_BatchWaitingAccept",
        "Receiving" => "Send_BatchReceiving",
        "Delivered" => "Send_BatchDelivered",
        "Expired" => "Transfers_Outcome_Expired",
        "Recalled" => "Transfers_Outcome_Withdrawn",
        "Paused" => "Send_BatchPaused",
        _ => "Send_BatchStopped",
    });

    /// <summary>Receiver-free wording of a creation stop — the composer asks no receiver, so the
    /// countdowns naming one must not govern these messages.</summary>
    internal static string RefusalText(BatchSendOperationSnapshot batch)
    {
        if (batch.LastErrorCode == DailyLimitCode)
        {
            return DailyLimitText(batch.Items.Count);
        }
        return TransferRefusal.FromCode(batch.LastErrorCode) is { } refusal
            ? refusal.StatusText() : PreparationFailureText(batch.LastErrorCode);
    }

    /// <summary>The stop says HOY against the quota the remote batch-creation contract
    /// declares; the bucket resets at midnight, never after a countdown.</summary>
    internal static string DailyLimitText(int itemCount)
        => itemCount > PlanEntitlements.Limits().TransfersPerDay
            ? Loc.TF("Send_BatchOverDailyAllowance", itemCount,
                PlanEntitlements.Limits().TransfersPerDay)
            : Loc.TF("Send_BatchWouldExceedDailyLimit", PlanEntitlements.Limits().TransfersPerDay);

    internal static string PreparationFailureText(string code) => Loc.T(code switch
    {
        // Compatibility and support-age remediation stays separate from permanent feature absence.
        "batch_relay_upgrade_required" => "Send_BatchRelayUnsupported",
        "batch_target_unavailable" => "Send_BatchTargetUnavailable",
        "batch_target_unsupported" or "batch_not_supported" => "Send_BatchTargetUnsupported",
        "contact_batch_support_proof_upgrade_required"
            or "contact_batch_recipient_upgrade_required" => "Send_BatchContactUnsupported",
        "manual_e2e_sender_upgrade_required" => "ManualE2e_SenderUpdateRequired",
        "manual_e2e_recipient_upgrade_required"
            or "manual_e2e_device_approval_required" => "Send_BatchTargetAway",
        "batch_contact_not_ready" => "Send_BatchContactNotReady",
        "contact_batch_not_eligible" => "Send_BatchContactUnavailable",
        "batch_limit_exceeded" => "Send_BatchLimitExceeded",
        "manual_e2e_local_rekey_required"
            or "manual_e2e_account_rekey_required" => "ManualE2e_LocalRepair",
        "manual_e2e_account_key_approval_required" => "OwnDeviceKey_SendBlocked",
        "manual_e2e_recipient_unavailable" => "ManualE2e_RecipientKeyUnavailable",
        _ => "Send_BatchPreparationFailed",
    });
}
