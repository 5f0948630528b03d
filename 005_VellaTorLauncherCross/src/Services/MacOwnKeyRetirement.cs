/*
 * Retires one own-key partition by scrubbing every durable copy of its secrets and recording the
 * retirement in a crash-safe ledger stored under the profile's custody control directory. Retire
 * plans the whole job under a profile epoch lease and persists it as "pending" work before
 * touching anything. Resume then walks the planned carriers in order: it rewrites generation
 * states and preparation archives to digests fixed at planning time, and it deletes folder handoff
 * files. It then rediscovers the inventory and marks the work "completed" only when nothing
 * retired remains. While work is pending, AdmissionOpen, CandidatePermitted and
 * BindPermanentEvidence keep other custody writers out; the owed-partition helpers decide which
 * account enrollments still need retiring and drive Retire or a narrower scrub for them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

internal static class MacOwnKeyRetirement
{
    /// <summary>
    /// Name of the entry in the control directory that holds the serialized, sealed ledger; Read,
    /// Persist and the ledger case of KnownNonSecretPending all rely on this one name.
    /// </summary>
    internal const string LedgerSlot = "own-key-retirement-v1";

    /// <summary>
    /// Durable retirement record: Protocol must be 1, ProfileIdentity ties it to one profile root,
    /// and ContentSha256 is the seal computed by Seal over every other field.
    /// </summary>
    private sealed record Ledger(
        int Protocol,
        ProfileEpochLeaseIdentity ProfileIdentity,
        List<Work> Work,
        string ContentSha256 = "");

    /// <summary>
    /// One retirement job. Slots and Enrollments hold the retired fingerprints, Carriers is the
    /// ordered scrub plan, Handoffs lists the folder-key values proven at planning time,
    /// BeforeFence pins the profile fence the plan was made under, and Phase is "pending" or
    /// "completed".
    /// </summary>
    private sealed record Work(
        Guid Id,
        MacOwnKeyBinding Binding,
        ProfileFenceSnapshot BeforeFence,
        List<string> Slots,
        List<string> Enrollments,
        List<Carrier> Carriers,
        List<HandoffProof> Handoffs,
        string Phase);

    /// <summary>
    /// Planning-time evidence for one folder-key slot value: the folder id, the digest of the
    /// value, and whether another partition held the same value, in which case its handoff file
    /// must survive.
    /// </summary>
    private sealed record HandoffProof(
        string FolderId,
        string ValueSha256,
        bool Shared);

    /// <summary>
    /// Shape of a preparation archive; RenewableCredentials is required in version 2, and
    /// ScrubArchive fingerprints each renewable value as if it were an "api-token" slot.
    /// </summary>
    private sealed record PreparationArchive(
        int Version,
        string Binding,
        Dictionary<string, string> Values,
        Dictionary<string, string>? RenewableCredentials = null);

    /// <summary>
    /// One planned scrub target. Directory is relative to the profile root, Identity pins the
    /// directory that was opened, Asset names the file, and BeforeSha256/AfterSha256 are the
    /// digests before and after the scrub. Revision is the fixed revision written into a scrubbed
    /// state so the replacement can be rebuilt with the same digest after a crash.
    /// </summary>
    private sealed record Carrier(
        string Directory,
        MacCustodyDirectoryIdentity Identity,
        string Asset,
        string BeforeSha256,
        string AfterSha256,
        string Revision,
        string Kind = "state");

    /// <summary>
    /// A generation state found by Discover, with the open directory, the asset it came from, its
    /// raw payload (hashed for BeforeSha256) and its parsed form.
    /// </summary>
    private sealed record Discovered(
        string Directory,
        MacOwnKeyCustodyFiles Files,
        string Asset,
        string Payload,
        MacOwnKeyGenerationState State);

    /// <summary>
    /// Result of ClassifyOwed; the method returns Retired, Active, Inactive or Unknown, and it
    /// never produces None.
    /// </summary>
    internal enum OwedEnrollment
    {
        Retired,
        Active,
        Inactive,
        Unknown,
        None,
    }

    /// <summary>
    /// One enrollment fingerprint that still owes retirement for an account, with the fingerprints
    /// of its non-"api-token" slots.
    /// </summary>
    internal sealed record OwedPartition(
        string Enrollment,
        IReadOnlyList<string> Slots);

    private static string Digest(string value) => MacOwnKeyActivation.Digest(value);

    /// <summary>
    /// Fingerprints a slot value without storing it: the digest covers the JSON array of partition
    /// id, canonical slot name and the digest of the value. The same secret under another partition
    /// therefore gets a different fingerprint.
    /// </summary>
    internal static string SlotFingerprint(
        MacOwnKeyBinding binding,
        string name,
        string value)
        => Digest(JsonSerializer.Serialize(new[]
        {
            binding.PartitionId,
            MacOwnKeyCustody.CanonicalAccountSlotName(name, binding),
            Digest(value),
        }));

    /// <summary>
    /// Fingerprints an enrollment by digesting the JSON array of partition id, the fixed word
    /// "enrollment" and the enrollment string.
    /// </summary>
    internal static string EnrollmentFingerprint(
        MacOwnKeyBinding binding,
        string enrollment)
        => Digest(JsonSerializer.Serialize(new[]
        {
            binding.PartitionId,
            "enrollment",
            enrollment,
        }));

    /// <summary>
    /// Opens the control directory that holds both the ledger and the generation subdirectories,
    /// repairing pending temporaries; callers must handle a null result.
    /// </summary>
    private static MacOwnKeyCustodyFiles? Control(string profile)
        => MacOwnKeyCustodyFiles.Open(Path.Combine(profile, "mac-own-key-custody-v1"), false,
            null, repairPendingTemporaries: true);

    /// <summary>
    /// Accepts exactly 64 hex characters of either case, the length of a hex SHA-256 value.
    /// </summary>
    private static bool IsDigest(string? value)
        => value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Computes the seal over a copy whose ContentSha256 is empty, so the seal is independent of
    /// any old seal value; re-sealing a valid ledger reproduces its stored seal, which is how
    /// ValidLedger checks it.
    /// </summary>
    private static Ledger Seal(Ledger ledger)
        => ledger with
        {
            ContentSha256 = Digest(JsonSerializer.Serialize(ledger with { ContentSha256 = "" }))
        };

    /// <summary>
    /// Returns NotFound only when nothing exists at the control path or the ledger entry is absent;
    /// any exception, including a parse failure, becomes Unavailable, and a ledger that parses but
    /// fails ValidLedger becomes Corrupt.
    /// </summary>
    private static SecureStoreRead<Ledger> Read(
        string profile,
        ProfileEpochLeaseIdentity? identity = null)
    {
        try
        {
            // Normalizes the profile the same way the stored ProfileRoot is expected to be
            // written, because ValidLedger compares the two strings exactly.
            profile = Path.TrimEndingDirectorySeparator(
                LauncherRuntimeOptions.NormalizeMacSystemRootAlias(
                    Path.GetFullPath(profile)));
            var directory = Path.Combine(profile, "mac-own-key-custody-v1");
            // Something at the control path, even a plain file, moves past this check, so a
            // damaged control path reports Unavailable rather than NotFound.
            if (!Directory.Exists(directory) && !File.Exists(directory))
                return SecureStoreRead<Ledger>.NotFound();
            var control = Control(profile);
            var read = control?.Read(LedgerSlot);
            if (read is null || read.Value.IsFailure)
                return SecureStoreRead<Ledger>.Unavailable();
            if (read.Value.State == SecureStoreState.NotFound)
                return SecureStoreRead<Ledger>.NotFound();
            var parsed = MacOwnKeyCustody.Parse<Ledger>(read.Value.Value!);
            return ValidLedger(parsed, profile, identity)
                ? SecureStoreRead<Ledger>.Found(parsed)
                : SecureStoreRead<Ledger>.Corrupt();
        }
        catch
        {
            return SecureStoreRead<Ledger>.Unavailable();
        }
    }

    /// <summary>
    /// Structural and seal check shared by Read and Persist; any exception while evaluating it
    /// counts as invalid.
    /// </summary>
    private static bool ValidLedger(
        Ledger ledger,
        string profile,
        ProfileEpochLeaseIdentity? identity = null)
    {
        try
        {
            // Bounds: at most 128 work items, 64 carriers and 4096 handoff proofs per item. Work
            // ids must be unique and non-empty, every fingerprint and carrier digest must pass
            // IsDigest, revisions must be "D"-format GUIDs, and carrier directories must pass
            // SafeRelative so Resume can only combine them under the profile root.
            return ledger.Protocol == 1 &&
                   ledger.ProfileIdentity.ProfileRoot == profile &&
                   (identity is null || ledger.ProfileIdentity == identity) &&
                   ledger.Work is not null && ledger.Work.Count <= 128 &&
                   IsDigest(ledger.ContentSha256) &&
                   Seal(ledger).ContentSha256 == ledger.ContentSha256 &&
                   ledger.Work.Select(work => work.Id).Distinct().Count() == ledger.Work.Count &&
                   !ledger.Work.Any(work => work.Id == Guid.Empty ||
                                              work.Binding is null || !work.Binding.IsValid ||
                                              work.Slots is null || work.Enrollments is null ||
                                              work.Carriers is null || work.Carriers.Count > 64 ||
                                              work.Handoffs is null || work.Handoffs.Count > 4096 ||
                                              work.Handoffs.Any(proof =>
                                                  string.IsNullOrWhiteSpace(proof.FolderId) ||
                                                  !IsDigest(proof.ValueSha256)) ||
                                              work.Phase is not ("pending" or "completed") ||
                                              work.Slots.Concat(work.Enrollments).Any(digest => !IsDigest(digest)) ||
                                              work.Carriers.Any(carrier =>
                                                  !SafeRelative(carrier.Directory) ||
                                                  !IsDigest(carrier.BeforeSha256) ||
                                                  !IsDigest(carrier.AfterSha256) ||
                                                  !Guid.TryParseExact(carrier.Revision, "D", out _) ||
                                                  carrier.Identity is null ||
                                                  string.IsNullOrEmpty(carrier.Asset) ||
                                                  carrier.Kind is not ("state" or "archive" or "handoff")));
        }
        catch { return false; }
    }

    /// <summary>
    /// Closes admission while any retirement work is pending, and also when the ledger exists but
    /// cannot be read or validated.
    /// </summary>
    internal static bool AdmissionOpen(ProfileEpochGuard.IReadOnlyProfileEpochLease lease)
    {
        var read = Read(lease.ProfileRoot, lease.CaptureIdentity());
        // Found with every work item completed is the only open outcome besides NotFound; Corrupt
        // or Unavailable closes admission.
        if (read.State != SecureStoreState.NotFound)
            return read.State == SecureStoreState.Found &&
                   read.Value!.Work.All(work => work.Phase == "completed");
        // Ordinary desktop updates may continue without custody ACL mutation.
        // A first partition preparation, relocation, or retirement uses the
        // control file as an exclusive cross-platform owner.
        return true;
    }

    /// <summary>
    /// Decides whether a generation state may be kept or written given the ledger; with no ledger
    /// everything is permitted, and an unreadable ledger or a null partition map rejects.
    /// </summary>
    internal static bool CandidatePermitted(
        string profile,
        MacOwnKeyGenerationState state)
    {
        var ledger = Read(profile);
        // The ledger is read without an identity, so only the profile-root comparison in
        // ValidLedger ties it to this profile.
        if (ledger.State == SecureStoreState.NotFound) return true;
        if (ledger.State != SecureStoreState.Found || state.Partitions is null)
            return false;
        // Union of the retired fingerprints across all work, including pending work, so material
        // is blocked from planning onward.
        var slots = ledger.Value!.Work.SelectMany(work => work.Slots).ToHashSet(StringComparer.Ordinal);
        var enrollments = ledger.Value!.Work.SelectMany(work => work.Enrollments).ToHashSet(StringComparer.Ordinal);
        // A partition passes when its enrollment is not retired, or when it is retired but already
        // emptied and not active, which is exactly what Scrub leaves behind; in every case none of
        // its slot fingerprints may be retired. Example: an emptied, inactive partition whose
        // enrollment is retired passes, but the same partition still set as ActivePartition fails.
        return state.Partitions.Values.All(partition => partition is not null &&
                                                        partition.Slots is not null &&
                                                        (!enrollments.Contains(EnrollmentFingerprint(
                                                            partition.Binding, partition.Enrollment)) ||
                                                         (partition.Slots.Count == 0 &&
                                                          state.ActivePartition != partition.Binding.PartitionId)) &&
                                                        partition.Slots.All(slot => !slots.Contains(
                                                            SlotFingerprint(partition.Binding, slot.Key,
                                                                slot.Value.Value))));
    }

    /// <summary>
    /// Copies every retired fingerprint from the ledger into a candidate state so the evidence
    /// survives in the state itself; with no ledger the state is returned unchanged.
    /// </summary>
    internal static MacOwnKeyGenerationState BindPermanentEvidence(
        ProfileEpochGuard.ProfileEpochLease lease,
        MacOwnKeyGenerationState state)
    {
        var ledger = Read(lease.ProfileRoot, lease.CaptureIdentity());
        if (ledger.State == SecureStoreState.NotFound)
            return state;
        // Refuses while work is pending or the ledger is unreadable, and refuses candidates that
        // still carry retired material; AdmissionOpen and CandidatePermitted each read the ledger
        // again.
        if (ledger.State != SecureStoreState.Found ||
            !AdmissionOpen(lease) || !CandidatePermitted(lease.ProfileRoot, state))
            throw new InvalidDataException("The custody candidate contains retired material or cleanup is incomplete.");
        // An empty ContentSha256 means the candidate is unsealed and is accepted as is; a
        // non-empty one must match a fresh SealState.
        if (state.ContentSha256.Length > 0 &&
            MacOwnKeyCustody.SealState(state).ContentSha256 != state.ContentSha256)
            throw new InvalidDataException("The custody candidate checksum changed.");
        // Merged lists are de-duplicated and ordinally sorted so equal evidence serializes
        // identically; ContentSha256 is cleared, so the returned state is unsealed.
        return state with
        {
            RetiredSlotFingerprints = (state.RetiredSlotFingerprints ?? [])
                .Concat(ledger.Value!.Work.SelectMany(work => work.Slots))
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
            RetiredPartitionEnrollments = (state.RetiredPartitionEnrollments ?? [])
                .Concat(ledger.Value!.Work.SelectMany(work => work.Enrollments))
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
            ContentSha256 = ""
        };
    }

    /// <summary>
    /// Plans and runs retirement of the given active partition, returning true only after the work
    /// reaches "completed". Every exception, including the five-second timeout and a second pending
    /// item, becomes false; afterCarrier receives a running count after each carrier is handled.
    /// </summary>
    internal static bool Retire(
        string profile,
        string deviceId,
        MacOwnKeyBinding binding,
        Action<int>? afterCarrier = null)
    {
        try
        {
        // The same token bounds the lease wait, discovery and every carrier step in Resume.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var lease = ProfileEpochGuard.AcquireAsync(profile, timeout.Token).GetAwaiter().GetResult();
        // Continues with the lease's canonical root so relative carrier paths and the ledger
        // identity agree.
        profile = lease.ProfileRoot;
        if (!binding.IsValid || binding.DeviceId != deviceId) return false;
        var read = Read(profile, lease.CaptureIdentity());
        // A read reported as failure stops here; otherwise a missing ledger starts an empty
        // protocol-1 ledger bound to the current lease identity.
        if (read.IsFailure) return false;
        var ledger = read.State == SecureStoreState.Found
            ? read.Value!
            : new Ledger(1, lease.CaptureIdentity(), [], "");
        // SingleOrDefault throws when two items are pending, which the outer catch turns into
        // false; at most one job may be pending.
        var pending = ledger.Work.SingleOrDefault(work => work.Phase == "pending");
        if (pending is not null)
            return pending.Binding == binding && Resume(lease, ledger, pending, timeout.Token, afterCarrier);
        // A pending job can only be resumed by its own binding, so retiring a different partition
        // waits until that job completes.
        if (!MacOwnKeyCustody.AdmissionOpen(lease)) return false;
        if (ledger.Work.Count >= 128) return false;
        // Only the currently active partition with an identical binding can be retired; anything
        // else returns false before any planning.
        var generation = MacOwnKeyCustody.CaptureActiveGeneration(lease, deviceId).State;
        if (generation.ActivePartition != binding.PartitionId ||
            !generation.Partitions.TryGetValue(binding.PartitionId, out var active) ||
            active.Binding != binding)
            return false;
        // Gathers copies of the partition from every discovered carrier, including pending and
        // interrupted writes, so stale copies are planned too.
        var discovered = Discover(lease, deviceId, timeout.Token);
        var matching = discovered.SelectMany(carrier => carrier.State.Partitions.Values)
            .Where(candidate => candidate.Binding == binding)
            .ToArray();
        // New fingerprints come from every copy and are sorted; allSlots and allEnrollments below
        // add earlier work so each scrub also reasserts previously retired material.
        var slots = matching.SelectMany(candidate => candidate.Slots.Select(slot =>
                SlotFingerprint(binding, slot.Key, slot.Value.Value)))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var enrollments = matching.Select(candidate => EnrollmentFingerprint(
                binding, candidate.Enrollment))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var allSlots = ledger.Work.SelectMany(work => work.Slots).Concat(slots)
            .Distinct(StringComparer.Ordinal).ToList();
        var allEnrollments = ledger.Work.SelectMany(work => work.Enrollments).Concat(enrollments)
            .Distinct(StringComparer.Ordinal).ToList();
        // Records a proof for each folder-key slot value. Shared is true when another partition in
        // any carrier holds the same slot name with the same value; Distinct collapses identical
        // proofs found in several carriers.
        var handoffs = matching.SelectMany(partition => partition.Slots)
            .Where(slot => slot.Key.StartsWith("folder-key.", StringComparison.Ordinal))
            .Select(slot =>
            {
                var folderId = slot.Key["folder-key.".Length..];
                return new HandoffProof(
                    folderId,
                    Digest(slot.Value.Value),
                    discovered.Any(carrier => carrier.State.Partitions.Values.Any(candidate =>
                        candidate.Binding != binding &&
                        candidate.Slots.TryGetValue(slot.Key, out var other) &&
                        other.Value == slot.Value.Value)));
            })
            .Distinct()
            .ToList();
        // Plans carriers in a fixed order: generation states first, then preparation archives,
        // then handoff files.
        var carriers = discovered
            .Select(carrier => PlanCarrier(carrier, binding, allSlots, allEnrollments))
            .ToList();
        // Both helpers throw on an unreadable or oversized inventory, which aborts planning before
        // the ledger is written.
        AddPreparationCarriers(lease, binding, allSlots, carriers, timeout.Token);
        AddHandoffCarriers(lease, binding, discovered, carriers, timeout.Token);
        // Captures the fence now so Resume can refuse if the profile changes between planning and
        // scrubbing.
        var work = new Work(Guid.NewGuid(), binding, lease.ReadFence(),
            slots, enrollments, carriers, handoffs, "pending");
        ledger.Work.Add(work);
        var persisted = ledger;
        // The pending work must be durably recorded before any carrier changes; a crash after this
        // point leaves work that ResumeBeforeStartup or a repeated Retire can finish.
        if (!Persist(Control(profile) ??
                throw new IOException("The retirement control directory is unavailable."), persisted))
            return false;
        // Flushes the directory entry so the ledger write survives a crash before carrier mutation
        // starts.
        lease.FlushProfileDirectory();
        // Passes the sealed form so Resume's identity check and later Persist calls start from the
        // stored ledger.
        return Resume(lease, Seal(persisted), work, timeout.Token, afterCarrier);
        }
        catch { return false; }
    }

    /// <summary>
    /// Finishes any pending retirement before the launcher proceeds; true means no pending work
    /// remains or it completed, false means an unreadable ledger, a failed resume or an exception.
    /// </summary>
    internal static bool ResumeBeforeStartup(string profile)
    {
        try
        {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var lease = ProfileEpochGuard.AcquireAsync(profile, timeout.Token).GetAwaiter().GetResult();
        var read = Read(lease.ProfileRoot, lease.CaptureIdentity());
        if (read.State == SecureStoreState.NotFound) return true;
        if (read.State != SecureStoreState.Found) return false;
        var pending = read.Value!.Work.SingleOrDefault(work => work.Phase == "pending");
        return pending is null || Resume(lease, read.Value, pending, timeout.Token, null);
        }
        catch { return false; }
    }

    /// <summary>
    /// True when every partition of the account is empty and none is active; an account with no
    /// partitions also yields true, while closed admission or any exception yields false.
    /// </summary>
    internal static bool AccountPartitionsRetired(
        string profile,
        string deviceId,
        string accountId)
    {
        try
        {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        using var lease = ProfileEpochGuard.AcquireAsync(profile, timeout.Token).GetAwaiter().GetResult();
        if (!MacOwnKeyCustody.AdmissionOpen(lease)) return false;
        var state = MacOwnKeyCustody.CaptureActiveGeneration(lease, deviceId).State;
        return state.Partitions.Values
            .Where(partition => partition.Binding.AccountId == accountId)
            .All(partition => partition.Slots.Count == 0 &&
                              state.ActivePartition != partition.Binding.PartitionId);
        }
        catch { return false; }
    }

    /// <summary>
    /// Projects OwedPartitions to enrollment fingerprints, keeping null to signal failure.
    /// </summary>
    internal static IReadOnlyList<string>? OwedEnrollmentFingerprints(
        string profile, string deviceId, string accountId)
    {
        var owed = OwedPartitions(profile, deviceId, accountId);
        return owed?.Select(owed => owed.Enrollment).ToArray();
    }

    /// <summary>
    /// Lists enrollments of the account that still owe retirement, meaning partitions that hold
    /// slots or are active, grouped by enrollment fingerprint; null on any exception. Unlike
    /// AccountPartitionsRetired it does not consult admission.
    /// </summary>
    internal static IReadOnlyList<OwedPartition>? OwedPartitions(
        string profile, string deviceId, string accountId)
    {
        try
        {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        using var lease = ProfileEpochGuard.AcquireAsync(profile, timeout.Token).GetAwaiter().GetResult();
        var state = MacOwnKeyCustody.CaptureActiveGeneration(lease, deviceId).State;
        // Several partitions sharing one enrollment fingerprint become one entry, and their
        // "api-token" slots are left out of the listed slot fingerprints.
        return state.Partitions.Values
            .Where(partition => partition.Binding.AccountId == accountId &&
                                (partition.Slots.Count != 0 ||
                                 state.ActivePartition == partition.Binding.PartitionId))
            .GroupBy(partition => EnrollmentFingerprint(partition.Binding, partition.Enrollment),
                StringComparer.Ordinal)
            .Select(group => new OwedPartition(group.Key,
                group.SelectMany(partition => partition.Slots.Where(slot => slot.Key != "api-token")
                    .Select(slot => SlotFingerprint(partition.Binding, slot.Key, slot.Value.Value)))
                    .Distinct(StringComparer.Ordinal).ToArray()))
            .ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Convenience form with no slot list, so any remaining slot counts as owed.
    /// </summary>
    internal static OwedEnrollment ClassifyOwed(
        string profile,
        string deviceId,
        string fingerprint,
        out MacOwnKeyBinding? binding)
        => ClassifyOwed(profile, deviceId, fingerprint, listed: null, out binding, out _);

    /// <summary>
    /// Classifies one enrollment fingerprint against the active generation. With a listed set, only
    /// those slot fingerprints count as owed and unlisted reports other non-"api-token" slots. Any
    /// exception yields Unknown.
    /// </summary>
    internal static OwedEnrollment ClassifyOwed(
        string profile,
        string deviceId,
        string fingerprint,
        IReadOnlyCollection<string>? listed,
        out MacOwnKeyBinding? binding,
        out bool unlisted)
    {
        binding = null;
        unlisted = false;
        try
        {
            using var lease = ProfileEpochGuard.Acquire(profile, TimeSpan.FromSeconds(2));
            var generation = MacOwnKeyCustody.CaptureActiveGeneration(lease, deviceId).State;
            var matching = generation.Partitions.Values
                .Where(partition =>
                    EnrollmentFingerprint(partition.Binding, partition.Enrollment) == fingerprint)
                .ToArray();
            // owedSlots stays null when no list was given, which changes the meaning of both
            // checks below.
            var owedSlots = listed is not null ? listed.ToHashSet(StringComparer.Ordinal) : null;
            // Example: listed = {fp(A)} and the partition holds A and B, neither "api-token"; B's
            // fingerprint is absent, so unlisted is true.
            unlisted = matching.Any(partition => partition.Slots.Any(slot =>
                owedSlots is not null && slot.Key != "api-token" &&
                !owedSlots.Contains(
                    SlotFingerprint(partition.Binding, slot.Key, slot.Value.Value))));
            // Without a list any slot, "api-token" included, keeps the enrollment owed; with a
            // list only listed non-"api-token" slots do.
            var others = matching.Any(partition =>
                partition.Slots.Any(slot => owedSlots is null ||
                    (slot.Key != "api-token" &&
                     owedSlots.Contains(
                         SlotFingerprint(partition.Binding, slot.Key, slot.Value.Value)))));
            // With a list, an enrollment whose listed slots are all gone counts as retired even if
            // its partition is still active.
            if (owedSlots is not null && !others)
                return OwedEnrollment.Retired;
            // The binding is returned only for the active partition, because Retire accepts
            // nothing else.
            var active = matching.FirstOrDefault(
                partition => generation.ActivePartition == partition.Binding.PartitionId);
            if (active is not null)
            {
                binding = active.Binding; return OwedEnrollment.Active;
            }
            // Inactive partitions with owed slots remain Inactive, and RetireOwedPartitions does
            // not resolve them.
            return others ? OwedEnrollment.Inactive : OwedEnrollment.Retired;
        }
        catch { return OwedEnrollment.Unknown; }
    }

    /// <summary>
    /// Clears secrets from the partition's active store without writing a retirement ledger; with a
    /// list, only slot names whose current fingerprint is listed are cleared. "device-e2e-keypair"
    /// is always kept.
    /// </summary>
    internal static bool ScrubReturningPartition(
        string profile,
        string deviceId,
        MacOwnKeyBinding binding,
        IReadOnlyCollection<string>? listed = null)
    {
        try
        {
            HashSet<string>? owedNames = null;
            ProfileFenceSnapshot fence;
            ISecureTokenStore store;
            // The lease is released at the end of this block, before the store is opened; only the
            // fence read under it is handed to OpenActive.
            using (var lease = ProfileEpochGuard.Acquire(profile, TimeSpan.FromSeconds(2)))
            {
                fence = lease.ReadFence();
                if (listed is not null)
                {
                    var owedSlots = listed.ToHashSet(StringComparer.Ordinal);
                    var generation = MacOwnKeyCustody.CaptureActiveGeneration(
                        lease, deviceId).State;
                    // A missing partition yields an empty name set, so nothing is cleared and the
                    // method returns true.
                    owedNames = (generation.Partitions.TryGetValue(
                            binding.PartitionId, out var partition)
                            ? partition.Slots
                            : new Dictionary<string, MacOwnKeySlot>())
                        .Where(slot => owedSlots.Contains(SlotFingerprint(
                            binding, slot.Key, slot.Value.Value)))
                        .Select(slot => slot.Key)
                        .ToHashSet(StringComparer.Ordinal);
                }
            }
            // Opening under the captured fence ties the store to the profile state observed under
            // the lease.
            store = MacOwnKeyCustody.OpenActive(profile, deviceId, binding, fence);
            var names = store.EnumerateSecretNames();
            if (names.State != SecureStoreState.Found) return false;
            // All stops at the first ClearSecret that returns false and reports failure; names
            // cleared before it stay cleared.
            return names.Value!.Where(name => name != "device-e2e-keypair" &&
                    (owedNames?.Contains(name) ?? true))
                .All(store.ClearSecret);
        }
        catch { return false; }
    }

    /// <summary>
    /// Works through owed enrollment fingerprints and returns those that end up Retired. stillOwed
    /// can skip an active one at the last moment, and listed supplies a per-fingerprint slot
    /// subset.
    /// </summary>
    internal static IReadOnlyList<string> RetireOwedPartitions(
        string profile, string deviceId, IReadOnlyCollection<string> owed,
        Func<string, bool>? stillOwed = null,
        Func<string, IReadOnlyCollection<string>?>? listed = null)
    {
        List<string> resolved = [];
        // A null collection is treated as empty and duplicates are handled once.
        foreach (var fingerprint in (owed ?? []).Distinct(StringComparer.Ordinal))
        {
            var subset = listed?.Invoke(fingerprint);
            var state = ClassifyOwed(profile, deviceId, fingerprint,
                subset, out var binding, out var unlisted);
            // Only Active enrollments are acted on; Inactive and Unknown ones are left out of the
            // result.
            if (state == MacOwnKeyRetirement.OwedEnrollment.Active)
            {
                if (stillOwed is not null && !stillOwed(fingerprint)) continue;
                // Unlisted slots mean the partition must stay in use, so only the listed secrets
                // are scrubbed; otherwise the whole partition is retired. A failure skips the
                // fingerprint rather than stopping the loop.
                if (!(unlisted
                        ? ScrubReturningPartition(profile, deviceId, binding!, subset)
                        : Retire(profile, deviceId, binding!))) continue;
                // Reclassifies with the same subset so the result reflects the store after the
                // change.
                state = ClassifyOwed(profile, deviceId, fingerprint,
                    subset, out _, out _);
            }
            if (state is MacOwnKeyRetirement.OwedEnrollment.Retired)
                resolved.Add(fingerprint);
        }
        return resolved;
    }

    /// <summary>
    /// Writes the sealed ledger and then reads it back, returning true only when the exact payload
    /// is stored and still validates against its own profile identity.
    /// </summary>
    private static bool Persist(MacOwnKeyCustodyFiles control, Ledger ledger)
    {
        var sealed1 = Seal(ledger);
        if (!ValidLedger(sealed1, ledger.ProfileIdentity.ProfileRoot,
                ledger.ProfileIdentity))
            return false;
        var payload = JsonSerializer.Serialize(sealed1);
        // Write failures return false rather than throw, so callers treat them like any other
        // refusal.
        if (!control.Write(LedgerSlot, payload)) return false;
        var read = control.Read(LedgerSlot);
        return read.State == SecureStoreState.Found && read.Value == payload &&
               ValidLedger(MacOwnKeyCustody.Parse<Ledger>(read.Value),
                   ledger.ProfileIdentity.ProfileRoot,
                   ledger.ProfileIdentity);
    }

    /// <summary>
    /// Executes or continues planned work; every carrier step is idempotent so a crash at any point
    /// can be resumed. Returns false on any mismatch; IO, validation and cancellation exceptions
    /// propagate to the public callers' catch.
    /// </summary>
    private static bool Resume(
        ProfileEpochGuard.ProfileEpochLease lease,
        Ledger ledger,
        Work work,
        CancellationToken token,
        Action<int>? afterCarrier)
    {
        // The lease identity and fence must still equal those recorded at planning, otherwise the
        // planned digests may describe a different profile state.
        if (lease.CaptureIdentity() != ledger.ProfileIdentity ||
            lease.ReadFence() != work.BeforeFence)
            return false;
        var completed = 0;
        foreach (var planned in work.Carriers)
        {
            token.ThrowIfCancellationRequested();
            var directory = Path.Combine(lease.ProfileRoot, planned.Directory);
            // Handoff directories are opened without repairing temporaries, because interrupted
            // handoff writes are themselves deletion targets.
            var files = MacOwnKeyCustodyFiles.Open(directory, false,
                planned.Identity, repairPendingTemporaries: planned.Kind != "handoff");
            var current = files?.ReadCarrier(planned.Asset);
            // A handoff step succeeds when the file is already absent, or when its digest still
            // equals the planned value and the delete succeeds; any other content or read failure
            // stops the run.
            if (planned.Kind == "handoff")
            {
                if (current is not null && !current.Value.IsFailure &&
                    (current.Value.State != SecureStoreState.Found ||
                     (Digest(current.Value.Value!) == planned.BeforeSha256 &&
                      files!.DeleteCarrier(planned.Asset, planned.BeforeSha256))))
                { }
                else return false;
                afterCarrier?.Invoke(++completed);
                continue;
            }
            // State and archive carriers must still exist; a vanished one ends the run without
            // completing.
            if (current is null || current.Value.State != SecureStoreState.Found)
                return false;
            var currentDigest = Digest(current.Value.Value!);
            // An after-digest match means the carrier was scrubbed before a crash and is skipped.
            if (currentDigest != planned.AfterSha256)
            {
                // Only the exact planned before-content may be rewritten; anything else is unknown
                // material.
                if (currentDigest != planned.BeforeSha256) return false;
                string replacement;
                if (planned.Kind == "archive")
                {
                    replacement = ScrubArchive(current.Value.Value!, lease.ProfileRoot,
                        work.Binding, ledger.Work.SelectMany(item => item.Slots).ToList());
                }
                else
                {
                    var scrubbed = Scrub(
                        MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(current.Value.Value!),
                        work.Binding,
                        ledger.Work.SelectMany(item => item.Slots).ToList(),
                        ledger.Work.SelectMany(item => item.Enrollments).ToList(),
                        planned.Revision);
                    if (!MacOwnKeyCustody.ValidState(scrubbed, scrubbed.Generation,
                            work.Binding.DeviceId)) return false;
                    replacement = JsonSerializer.Serialize(scrubbed);
                }
                // The replacement is rebuilt from the full ledger and the planned revision, so it
                // must reproduce the planned digest; a mismatch means inputs changed since
                // planning and nothing is written.
                if (Digest(replacement) != planned.AfterSha256 ||
                    !files!.WriteCarrier(planned.Asset, replacement))
                    return false;
            }
            // Skipped and rewritten carriers both advance the count passed to afterCarrier.
            afterCarrier?.Invoke(++completed);
        }
        // Rediscovers the inventory and checks it against the ledger on disk, which already lists
        // this work, so any copy that appeared during cleanup blocks completion.
        if (Discover(lease, work.Binding.DeviceId, token)
                .Any(carrier => !CandidatePermitted(lease.ProfileRoot, carrier.State)))
            return false;
        // Preparation discovery is monotonic across a crash. A digest equal to
        // the planned after-value is therefore accepted as already complete;
        // this does not relax the requirement to scrub discovered material.
        var preparation = new List<Carrier>();
        // Planning with a fresh list means any archive whose scrub would still change it fails the
        // run; the 64 limit applies here to archives alone.
        AddPreparationCarriers(lease, work.Binding,
            ledger.Work.SelectMany(item => item.Slots).ToList(), preparation, token);
        if (preparation.Any(carrier => carrier.BeforeSha256 != carrier.AfterSha256))
            return false;
        var lateHandoffs = FindUnplannedHandoffs(lease, work, token);
        if (lateHandoffs.Count > 0)
        {
            // A possible keyholder can appear while cleanup is already running.
            // Never finish the transaction merely because the enumerated
            // inventory was exhausted.
            if (work.Carriers.Count + lateHandoffs.Count > 64)
                return false;
            var expanded = work with
            {
                Carriers = work.Carriers.Concat(lateHandoffs).ToList()
            };
            // The with-copies share this Work list by reference, so replacing the entry here
            // changes the ledger that is persisted.
            var position = ledger.Work.FindIndex(item => item.Id == work.Id);
            ledger.Work[position] = expanded;
            var persisted = Control(lease.ProfileRoot);
            if (persisted is null || !Persist(persisted, ledger)) return false;
            lease.FlushProfileDirectory();
            // Recursion replays already-handled carriers as no-ops and then handles the late
            // handoffs; a handoff that reappears after deletion makes FindUnplannedHandoffs throw,
            // so the recursion does not repeat indefinitely.
            return Resume(lease, Seal(ledger), expanded, token, afterCarrier);
        }
        // Completion is not authorized while a planned handoff carrier
        // remains durable or cannot be inspected.
        if (work.Carriers.Where(carrier => carrier.Kind == "handoff")
                .Any(carrier => MacOwnKeyCustodyFiles.Open(
                        Path.Combine(lease.ProfileRoot, carrier.Directory), false,
                        carrier.Identity, false) is not { } files ||
                    files.ReadCarrier(carrier.Asset).State != SecureStoreState.NotFound))
            return false;
        // Marks only this work item completed, which reopens AdmissionOpen once no other item is
        // pending.
        var index = ledger.Work.FindIndex(item => item.Id == work.Id);
        ledger.Work[index] = work with { Phase = "completed" };
        var final = Control(lease.ProfileRoot);
        if (final is null || !Persist(final, ledger)) return false;
        lease.FlushProfileDirectory();
        return true;
    }

    /// <summary>
    /// Plans a state carrier: Scrub runs with a new revision that is stored in the carrier, so
    /// Resume can rebuild the same bytes and compare digests.
    /// </summary>
    private static Carrier PlanCarrier(
        Discovered carrier,
        MacOwnKeyBinding binding,
        List<string> slots,
        List<string> enrollments)
    {
        var revision = Guid.NewGuid().ToString("D");
        var scrubbed = Scrub(carrier.State, binding, slots, enrollments, revision);
        return new Carrier(
            carrier.Directory,
            carrier.Files.Identity,
            carrier.Asset,
            Digest(carrier.Payload),
            Digest(JsonSerializer.Serialize(scrubbed)),
            revision);
    }

    /// <summary>
    /// Adds scrub carriers for the bound preparation directory of the binding's account, device and
    /// server; an absent directory adds nothing. The inventory is bounded at 256 entries, and more
    /// than 64 carriers throws.
    /// </summary>
    private static void AddPreparationCarriers(
        ProfileEpochGuard.ProfileEpochLease lease,
        MacOwnKeyBinding binding,
        List<string> slots,
        List<Carrier> carriers,
        CancellationToken token)
    {
        var directory = MacKeyAccessRecovery.PreparationPath(lease.ProfileRoot, new MacKeyRecoveryAccount(
            binding.AccountId,
            binding.DeviceId,
            binding.ServerUrl));
        if (!Directory.Exists(directory) && !File.Exists(directory))
            return;
        var files = MacOwnKeyCustodyFiles.Open(directory, false,
            repairPendingTemporaries: true) ??
            throw new IOException("The bound preparation directory is unavailable.");
        // ListEntries returns null when the inventory exceeds the bound or changes while being
        // read, which aborts planning.
        var listed = files.ListEntries(256);
        if (listed is null)
            throw new IOException("The bound preparation inventory changed or exceeds its limit.");
        var archiveAsset = MacOwnKeyCustodyFiles.LogicalAssetName(
            "mac-own-key-preparation-v1");
        // Covers the archive itself and any pending or interrupted write of it, since each may
        // hold a copy of the values.
        foreach (var asset in listed.Where(entry => entry == archiveAsset ||
                     entry.EndsWith(".pending", StringComparison.Ordinal) ||
                     MacOwnKeyCustodyFiles.IsInterruptedWriteName(entry)))
        {
            token.ThrowIfCancellationRequested();
            var read = files.ReadCarrier(asset);
            if (read.State != SecureStoreState.Found)
                throw new IOException("A bound preparation carrier is unavailable.");
            // ScrubArchive throws for an archive of unknown ownership, so an unrecognized carrier
            // aborts planning rather than being skipped.
            var replacement = ScrubArchive(read.Value!, lease.ProfileRoot, binding, slots);
            carriers.Add(new Carrier(
                Path.GetRelativePath(lease.ProfileRoot, directory), files.Identity,
                asset, Digest(read.Value!), Digest(replacement),
                Guid.NewGuid().ToString("D"), "archive"));
            if (carriers.Count > 64) throw new InvalidDataException(
                "Retirement carrier inventory exceeds its limit.");
        }
    }

    /// <summary>
    /// Plans deletion of folder handoff files that hold the retiring partition's folder-key values
    /// and are not shared with another partition.
    /// </summary>
    private static void AddHandoffCarriers(
        ProfileEpochGuard.ProfileEpochLease lease,
        MacOwnKeyBinding binding,
        List<Discovered> discovered,
        List<Carrier> carriers,
        CancellationToken token)
    {
        var directory = Path.Combine(lease.ProfileRoot, "folder-keys");
        if (!Directory.Exists(directory) && !File.Exists(directory))
            return;
        var files = MacOwnKeyCustodyFiles.Open(directory, false,
            repairPendingTemporaries: false) ??
            throw new IOException("The managed handoff directory is unavailable.");
        // More than 256 entries, or a changed inventory, aborts planning.
        var listed = files.ListEntries(256) ??
            throw new IOException("The managed handoff inventory is unavailable.");
        // Values come from every discovered copy of the partition, so a handoff matching any
        // copy's value is recognized.
        var knownHandoffSlots = discovered.SelectMany(carrier => carrier.State.Partitions.Values)
            .Where(partition => partition.Binding == binding)
            .SelectMany(partition => partition.Slots)
            .Where(slot => slot.Key.StartsWith("folder-key.", StringComparison.Ordinal));
        foreach (var group in knownHandoffSlots.GroupBy(slot => slot.Key,
                StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var folderId = group.Key["folder-key.".Length..];
            // The file name comes from the same path helper that writes handoffs; interrupted
            // temporaries named "." + asset + ".tmp-..." are matched too.
            var asset = Path.GetFileName(
                Core.Crypto.FolderKeyHandoff.ConfiguredPathFor(directory, folderId));
            foreach (var entry in listed.Where(entry =>
                         entry == asset ||
                         (entry.StartsWith("." + asset + ".tmp-", StringComparison.Ordinal) &&
                          MacOwnKeyCustodyFiles.IsInterruptedWriteName(entry))))
            {
                var read = files.ReadCarrier(entry);
                if (read.State != SecureStoreState.Found)
                    throw new IOException("A known folder handoff is unavailable.");
                // The value is trimmed before comparison, but BeforeSha256 below digests the
                // untrimmed content because Resume compares whole file contents.
                var value = read.Value!.Trim();
                if (!group.Any(slot => slot.Value.Value == value))
                    throw new InvalidDataException("A known handoff differs from proven retired material.");
                // Material shared with another partition is an expected owner
                // and must survive; it is not a cleanup target.
                if (!discovered.Any(carrier => carrier.State.Partitions.Values.Any(partition =>
                        partition.Binding != binding &&
                        partition.Slots.TryGetValue(group.Key, out var other) &&
                        other.Value == value)))
                {
                    // Resume never compares AfterSha256 for handoff carriers, but ValidLedger
                    // still requires a digest there.
                    carriers.Add(new Carrier("folder-keys", files.Identity, entry,
                        Digest(read.Value!), Digest(""), Guid.NewGuid().ToString("D"), "handoff"));
                    if (carriers.Count > 64) throw new InvalidDataException(
                        "Retirement carrier inventory exceeds its limit.");
                }
            }
        }
    }

    /// <summary>
    /// Finds handoff files that appeared after planning and that match a proof recorded in the
    /// work; they are checked against the saved proofs because current partition states are already
    /// scrubbed.
    /// </summary>
    private static List<Carrier> FindUnplannedHandoffs(
        ProfileEpochGuard.ProfileEpochLease lease,
        Work work,
        CancellationToken token)
    {
        var result = new List<Carrier>();
        var directory = Path.Combine(lease.ProfileRoot, "folder-keys");
        if (!Directory.Exists(directory) && !File.Exists(directory))
            return result;
        var files = MacOwnKeyCustodyFiles.Open(directory, false,
            repairPendingTemporaries: false)
            ?? throw new IOException("The handoff directory changed.");
        var names = files.ListEntries(256)
            ?? throw new IOException("The handoff inventory changed or exceeds its bound.");
        // Only folders named in the work's proofs are examined; other files in the directory are
        // ignored.
        foreach (var group in work.Handoffs.GroupBy(proof => proof.FolderId,
                     StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var asset = Path.GetFileName(
                Core.Crypto.FolderKeyHandoff.ConfiguredPathFor(directory, group.Key));
            foreach (var entry in names.Where(entry =>
                         entry == asset ||
                         (entry.StartsWith("." + asset + ".tmp-",
                              StringComparison.Ordinal) &&
                          MacOwnKeyCustodyFiles.IsInterruptedWriteName(entry))))
            {
                var read = files.ReadCarrier(entry);
                if (read.State != SecureStoreState.Found)
                    throw new IOException("A late handoff is unavailable.");
                // A file whose trimmed value matches no proof for its folder throws instead of
                // being deleted or ignored.
                var proven = group.Where(proof =>
                    proof.ValueSha256 == Digest(read.Value!.Trim())).ToArray();
                if (proven.Length == 0)
                    throw new InvalidDataException(
                        "A late handoff differs from independently proven material.");
                // Shared local material is expected and must remain. If no
                // proven source is shared, the late object belongs to the
                // retired partition and needs a scrub record.
                if (!proven.Any(proof => proof.Shared))
                {
                    // Planned handoffs were deleted earlier in this same Resume pass, so finding
                    // one again means it was written anew.
                    if (work.Carriers.Any(carrier => carrier.Directory == "folder-keys" &&
                                                     carrier.Asset == entry))
                        throw new IOException("An already scrubbed handoff was republished.");
                    result.Add(new Carrier("folder-keys", files.Identity, entry,
                        Digest(read.Value!), Digest(""),
                        Guid.NewGuid().ToString("D"), "handoff"));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the archive payload with retired values removed after proving the archive belongs to
    /// this profile, account and device; any unproven shape throws InvalidDataException.
    /// </summary>
    private static string ScrubArchive(
        string payload,
        string profile,
        MacOwnKeyBinding binding,
        List<string> slots)
    {
        var archive = MacOwnKeyCustody.Parse<PreparationArchive>(payload);
        // The expected owner is the hex SHA-256 of the JSON array of profile root, trimmed account
        // id and trimmed device id, which must equal the archive's Binding exactly.
        var legacyBinding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new[]
            {
                profile,
                binding.AccountId.Trim(),
                binding.DeviceId.Trim()
            }))));
        // Accepts versions 1 and 2, at most 4096 non-blank entries per map, and in version 2
        // requires RenewableCredentials and no "api-token" in Values.
        if (archive.Version is < 1 or > 2 || (archive.Binding != legacyBinding) ||
            archive.Values is null || archive.Values.Count > 4096 ||
            archive.Values.Any(item => string.IsNullOrWhiteSpace(item.Key) ||
                                       string.IsNullOrWhiteSpace(item.Value)) ||
            (archive.Version == 2 &&
             (archive.Values.ContainsKey("api-token") ||
              archive.RenewableCredentials is null)) ||
            archive.RenewableCredentials?.Count > 4096 ||
            (archive.RenewableCredentials is not null &&
             archive.RenewableCredentials.Any(item =>
                 string.IsNullOrWhiteSpace(item.Key) ||
                 string.IsNullOrWhiteSpace(item.Value))))
            throw new InvalidDataException("The preparation carrier has unknown ownership or incomplete content.");
        // A value is dropped when its fingerprint under its own key is retired; other entries
        // stay.
        var values = archive.Values
            .Where(item => !slots.Contains(
                SlotFingerprint(binding, item.Key, item.Value), StringComparer.Ordinal))
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        // Renewable credentials are fingerprinted as "api-token" slots whatever their key,
        // matching how the token slot is fingerprinted in the generation state.
        var renewable = archive.RenewableCredentials?
            .Where(item => !slots.Contains(
                SlotFingerprint(binding, "api-token", item.Value), StringComparer.Ordinal))
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        return JsonSerializer.Serialize(archive with
            { Values = values, RenewableCredentials = renewable });
    }

    /// <summary>
    /// Produces the scrubbed, resealed generation state: the partition keeps its entry and
    /// enrollment but loses every slot, stops being active, and the retired fingerprints are merged
    /// in. Output depends only on the inputs, which Resume relies on.
    /// </summary>
    private static MacOwnKeyGenerationState Scrub(
        MacOwnKeyGenerationState state,
        MacOwnKeyBinding binding,
        List<string> slots,
        List<string> enrollments,
        string revision)
    {
        var partitions = new Dictionary<string, MacOwnKeyPartition>(state.Partitions, StringComparer.Ordinal);
        // A generation without the partition is still resealed with the new revision and retired
        // lists.
        if (state.Partitions.TryGetValue(binding.PartitionId, out var partition))
        {
            if (partition.Binding != binding) throw new InvalidDataException(
                "The retired partition owner changed.");
            // Emptying rather than removing leaves the retired enrollment in place, which
            // CandidatePermitted accepts only while the partition has no slots and is not active.
            partitions[binding.PartitionId] = partition with
            {
                Slots = new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal)
            };
        }
        // Sorted, de-duplicated lists and the fixed revision make the sealed output reproducible
        // for the same inputs.
        return MacOwnKeyCustody.SealState(state with
        {
            ActivePartition = state.ActivePartition == binding.PartitionId
                ? null : state.ActivePartition,
            Partitions = partitions,
            Revision = revision,
            RetiredSlotFingerprints = (state.RetiredSlotFingerprints ?? [])
                .Concat(slots).Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).ToList(),
            RetiredPartitionEnrollments = (state.RetiredPartitionEnrollments ?? [])
                .Concat(enrollments).Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).ToList(),
            ContentSha256 = ""
        });
    }

    /// <summary>
    /// Enumerates every generation state under the control directory, plus pending and interrupted
    /// writes there and inside each generation. Anything unproven throws, so planning and
    /// completion never proceed on a partial inventory.
    /// </summary>
    private static List<Discovered> Discover(
        ProfileEpochGuard.ProfileEpochLease lease,
        string deviceId,
        CancellationToken token)
    {
        var control = Control(lease.ProfileRoot) ??
                      throw new IOException("Retirement inventory is unavailable.");
        // Inventory is bounded at 512 entries; null means too many entries or a changed listing.
        var entries = control.ListEntries(512);
        if (entries is null)
            throw new IOException("Retirement inventory exceeds its bound or changed.");
        var result = new List<Discovered>();
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            // The round-trip check admits only the lowercase "D" form, so a differently cased
            // directory name is not treated as a generation.
            if (Guid.TryParseExact(entry, "D", out var guid) && guid.ToString("D") == entry)
            {
                var relative = Path.Combine("mac-own-key-custody-v1", entry);
                var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, relative), false,
                        null, repairPendingTemporaries: true)
                    ?? throw new IOException("A managed generation directory is unavailable.");
                // Both the seal and the state must exist; a half-created generation aborts
                // discovery.
                var seal = files.Read("own-key-generation-seal-v1");
                var state = files.Read("own-key-generation-state-v1");
                if (seal.State != SecureStoreState.Found || state.State != SecureStoreState.Found)
                    throw new IOException("A managed generation is incomplete.");
                RequireInventoryRoom(result, state.Value!);
                var parsed = MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(state.Value!);
                var attestation = MacOwnKeyCustody.Parse<MacOwnKeyGenerationSeal>(seal.Value!);
                // The seal must bind this profile, device, generation name and directory identity,
                // and its device digest must match the state's "device-e2e-keypair" slot (a
                // missing slot throws). While the state is still at its initial revision its
                // digest must match the sealed one. Mutation recovery must also succeed.
                if (!MacOwnKeyCustody.ValidState(parsed, entry, deviceId) ||
                    attestation.SchemaVersion != 1 ||
                        !Guid.TryParseExact(attestation.InitialRevision, "D", out var revisionGuid) ||
                    revisionGuid == Guid.Empty ||
                    !IsDigest(attestation.InitialStateSha256) ||
                    !IsDigest(attestation.DeviceIdentitySha256) ||
                    attestation.ProfileRoot != lease.ProfileRoot ||
                    attestation.DeviceId != deviceId || attestation.Generation != entry ||
                    attestation.DirectoryIdentity != files.Identity ||
                    attestation.DeviceIdentitySha256 != Digest(parsed.DeviceSlots["device-e2e-keypair"].Value) ||
                    (parsed.Revision == attestation.InitialRevision &&
                     Digest(state.Value!) != attestation.InitialStateSha256) ||
                    !MacOwnKeyCustody.RecoverMutationForRetirement(files, parsed, state.Value!))
                    throw new InvalidDataException("A managed generation cannot be independently validated.");
                result.Add(new Discovered(relative, files,
                    MacOwnKeyCustodyFiles.LogicalAssetName("own-key-generation-state-v1"),
                    state.Value!, parsed));
                // Pending writes inside the generation can hold older copies of the state and are
                // inventoried too.
                DiscoverPending(files, relative, deviceId, result);
                continue;
            }
            // Other entries, such as the ledger itself, are not carriers; only pending or
            // interrupted writes at this level are inspected.
            if (entry.EndsWith(".pending", StringComparison.Ordinal) ||
                MacOwnKeyCustodyFiles.IsInterruptedWriteName(entry))
                DiscoverPendingAsset(control, "mac-own-key-custody-v1",
                    entry, deviceId, result);
        }

        return result;
    }

    /// <summary>
    /// Inventories pending and interrupted writes in one generation directory, bounded at 256
    /// entries.
    /// </summary>
    private static void DiscoverPending(
        MacOwnKeyCustodyFiles files,
        string relative,
        string deviceId,
        List<Discovered> result)
    {
        var names = files.ListEntries(256) ??
            throw new IOException("Managed pending inventory is unavailable.");
        foreach (var pending in names.Where(entry =>
                     entry.EndsWith(".pending", StringComparison.Ordinal) ||
                     MacOwnKeyCustodyFiles.IsInterruptedWriteName(entry)))
            DiscoverPendingAsset(files, relative, pending, deviceId, result);
    }

    /// <summary>
    /// Adds one pending asset as a carrier unless it is a recognized non-secret record; anything
    /// else must validate as a generation state for its own Generation and the device, or it
    /// throws.
    /// </summary>
    private static void DiscoverPendingAsset(
        MacOwnKeyCustodyFiles files,
        string relative,
        string asset,
        string deviceId,
        List<Discovered> result)
    {
            var read = files.ReadCarrier(asset);
            if (read.State != SecureStoreState.Found)
                throw new IOException("A pending managed carrier is unavailable.");
            RequireInventoryRoom(result, read.Value!);
            // A pending state is proven by the exact fields, not by assuming
            // every JSON value is one.
            if (KnownNonSecretPending(read.Value!, files.DirectoryPath, deviceId))
                return;
            // The generation checked here is the one named inside the payload itself.
            var parsed = MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(read.Value!);
            if (!MacOwnKeyCustody.ValidState(parsed, parsed.Generation, deviceId))
                throw new InvalidDataException("A pending carrier has unknown ownership or incomplete content.");
            result.Add(new Discovered(relative, files, asset, read.Value!, parsed));
    }

    /// <summary>
    /// Recognizes the three non-secret record shapes by a distinguishing property: a retirement
    /// ledger ("Work"), a mutation journal ("AfterStateSha256") or a generation seal
    /// ("InitialStateSha256"). Each must then pass field checks, and any other shape returns false.
    /// </summary>
    private static bool KnownNonSecretPending(
        string payload,
        string directory,
        string deviceId)
    {
        var node = MacOwnKeyCustody.Parse<JsonElement>(payload);
        if (node.ValueKind != JsonValueKind.Object) return false;
        // A ledger is accepted only when it sits in its own profile's control directory, belongs
        // to this device and reproduces its seal.
        if (node.TryGetProperty("Work", out _))
        {
            var ledger = MacOwnKeyCustody.Parse<Ledger>(payload);
            return ledger.Protocol == 1 && ledger.ProfileIdentity is not null &&
                   directory == Path.Combine(ledger.ProfileIdentity.ProfileRoot,
                       "mac-own-key-custody-v1") &&
                   ledger.Work is { Count: <= 128 } && ledger.Work.All(work =>
                        work.Binding is { } binding && binding.IsValid &&
                        work.Binding.DeviceId == deviceId &&
                        work.Slots is not null && work.Enrollments is not null &&
                        work.Carriers is not null &&
                        work.Slots.Concat(work.Enrollments).All(IsDigest)) &&
                   Seal(ledger).ContentSha256 == ledger.ContentSha256;
        }
        // Journals are accepted on schema, GUID-shaped generation and revisions, and a
        // digest-shaped after-state.
        if (node.TryGetProperty("AfterStateSha256", out _))
        {
            var journal = MacOwnKeyCustody.Parse<MacOwnKeyMutationJournal>(payload);
            return journal.SchemaVersion == 1 &&
                   Guid.TryParseExact(journal.Generation, "D", out _) &&
                   Guid.TryParseExact(journal.BeforeRevision, "D", out _) &&
                   Guid.TryParseExact(journal.AfterRevision, "D", out _) &&
                   IsDigest(journal.AfterStateSha256);
        }
        // A seal is accepted only when the directory is the generation path its own fields name.
        if (node.TryGetProperty("InitialStateSha256", out _))
        {
            var seal = MacOwnKeyCustody.Parse<MacOwnKeyGenerationSeal>(payload);
            return seal.SchemaVersion == 1 && seal.DeviceId == deviceId &&
                   directory == MacOwnKeyCustody.GenerationPath(
                       seal.ProfileRoot, seal.Generation) &&
                   IsDigest(seal.InitialStateSha256) &&
                   IsDigest(seal.DeviceIdentitySha256) &&
                   Guid.TryParseExact(seal.InitialRevision, "D", out _);
        }

        // Unrecognized JSON objects fall through to the state check in DiscoverPendingAsset.
        return false;
    }

    /// <summary>
    /// Caps discovery at 64 carriers and 4 MiB of payload characters (string length, not bytes).
    /// Example: 63 carriers of 60,000 characters total 3,780,000, and adding 500,000 gives
    /// 4,280,000, over 4,194,304, so it throws.
    /// </summary>
    private static void RequireInventoryRoom(
        List<Discovered> discovered,
        string payload)
    {
        if (discovered.Count >= 64 ||
            discovered.Sum(carrier => (long)carrier.Payload.Length) + payload.Length > 4L * 1024 * 1024)
            throw new InvalidDataException("Retirement carrier inventory exceeds its memory bound.");
    }

    /// <summary>
    /// Accepts a non-empty, non-rooted path whose every separator-delimited part is non-empty and
    /// not "." or "..". "folder-keys" passes; "a//b", a trailing separator or "x/../y" fail.
    /// </summary>
    private static bool SafeRelative(string? relative)
        => !string.IsNullOrEmpty(relative) && !Path.IsPathFullyQualified(relative) &&
           relative.Split(Path.DirectorySeparatorChar).All(part =>
               part.Length > 0 && part is not "." and not "..");
}
