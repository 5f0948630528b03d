using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Trash;

/// <summary>
/// The state of the retention-policy file.
/// - Missing: no `retention-policy.json` in the service root.
/// - Valid: the file is present and was read as a JSON object.
/// - Unreadable: the file is present but not as a JSON object, or could not be read (a lock,
///   permissions).
/// </summary>
public enum RetentionPolicyFileStatus
{
    Missing,
    Valid,
    Unreadable
}

/// <summary>
/// What `<service-root>/retention-policy.json` says.
///
/// - ConfirmedPlanTier: the last confirmed plan tier, or null when never confirmed.
/// - ConfirmedAtUtc: when the tier was last confirmed, or null when never.
/// - ProRetentionDays: the operator's saved Pro retention override, or null when not set (kept
///   across every write so a downgrade to Free and an upgrade back to Pro reuses it).
/// - ProMaxBytes: the Pro quota, or null when not set.
/// - PendingTier / PendingFirstSeenUtc: the not-yet-confirmed answer, so a pro -> free movement
///   has to be re-observed (a Free reading at least the downgrade window after the first sighting
///   of the same Free reading) before it takes effect.
/// </summary>
public sealed record RetentionPolicyState(
    RetentionPolicyFileStatus Status,
    string? ConfirmedPlanTier,
    DateTimeOffset? ConfirmedAtUtc,
    int? ProRetentionDays,
    long? ProMaxBytes,
    string? PendingTier = null,
    DateTimeOffset? PendingFirstSeenUtc = null)
{
    public static RetentionPolicyState Missing { get; } = new(
        RetentionPolicyFileStatus.Missing, null, null, null, null, null);

    public static RetentionPolicyState Unreadable { get; } = new(
        RetentionPolicyFileStatus.Unreadable, null, null, null, null, null);
}

/// <summary>
/// The retention-policy file is a small JSON state file in the service root that records the
/// confirmed plan tier, a pending downgrade, and the operator's Pro retention settings.
/// </summary>
public static class RetentionPolicyFile
{
    public const string FileName = "retention-policy.json";
    public const string TierFree = "free";
    public const string TierPro = "pro";
    public static readonly TimeSpan DowngradeConfirmationWindow = TimeSpan.FromHours(24);

    public static string PathFor(string serviceRoot) => Path.Combine(serviceRoot, FileName);

    /// <summary>
    /// Returns the tier as `free` or `pro`, trimmed and lower-cased, or null for anything else.
    /// </summary>
    public static string? NormalizeTier(string? raw)
    {
        // Example: " Pro " becomes "pro".
        var value = raw?.Trim().ToLowerInvariant();
        return value is TierFree or TierPro ? value : null;
    }

    /// <summary>
    /// Reads the policy through one bare file read — no directory listing, no filesystem-walking
    /// parent discovery. A missing file is Missing; a file that cannot be read or is not a JSON
    /// object is Unreadable.
    /// </summary>
    public static RetentionPolicyState Read(string serviceRoot)
    {
        string path = PathFor(serviceRoot);
        string content;
        try
        {
            // A directory at the file path is reported as Unreadable, not Missing.
            if (Directory.Exists(path)) return RetentionPolicyState.Unreadable;
            content = File.ReadAllText(path);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return RetentionPolicyState.Missing;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return RetentionPolicyState.Unreadable;
        }

        try
        {
            // Empty text throws and becomes Unreadable. JSON that is valid but not an object also
            // gives Unreadable, for example an array or the literal null.
            if (JsonNode.Parse(content) is not JsonObject root) return RetentionPolicyState.Unreadable;

            // An unrecognised tier reads as null but keeps the state Valid, and the same applies
            // to any field below that fails to parse.
            string? confirmedTier = root["confirmedPlanTier"] is JsonValue cv && cv.TryGetValue<string>(out var rawConfirmed)
                ? NormalizeTier(rawConfirmed)
                : null;
            DateTimeOffset? confirmedAt = null;
            if (root["confirmedAtUtc"] is JsonValue ca && ca.TryGetValue<string>(out var rawConfirmedAt)
                && DateTimeOffset.TryParse(rawConfirmedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedConfirmed))
            {
                confirmedAt = parsedConfirmed;
            }

            string? pendingTier = root["pendingTier"] is JsonValue pv && pv.TryGetValue<string>(out var rawPendingTier)
                ? NormalizeTier(rawPendingTier)
                : null;
            DateTimeOffset? pendingFirstSeenUtc = null;
            if (root["pendingFirstSeenUtc"] is JsonValue pa && pa.TryGetValue<string>(out var rawPendingFirstSeen)
                && DateTimeOffset.TryParse(rawPendingFirstSeen, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedPendingFirstSeen))
            {
                pendingFirstSeenUtc = parsedPendingFirstSeen;
            }

            // A non-integer or out-of-range value leaves the field null instead of failing the
            // whole read.
            int? retentionDays = root["proRetentionDays"] is JsonValue rv && rv.TryGetValue<int>(out var rawDays) ? rawDays : null;
            long? proMaxBytes = root["proMaxBytes"] is JsonValue mv && mv.TryGetValue<long>(out var rawMaxBytes) ? rawMaxBytes : null;

            return new RetentionPolicyState(
                RetentionPolicyFileStatus.Valid,
                confirmedTier,
                confirmedAt,
                retentionDays,
                proMaxBytes,
                pendingTier,
                pendingFirstSeenUtc);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            return RetentionPolicyState.Unreadable;
        }
    }

    /// <summary>
    /// Records the plan tier seen for the account. An upgrade (free -> pro) and an unchanged
    /// answer land immediately; a downgrade (pro -> free) first lands as a pending answer, so a
    /// single read of the wrong tier never shortens retention.
    ///
    /// proRetentionDays is preserved across every rewrite, including the Free downgrade path: the
    /// operator's saved Pro length survives a temporary dip to Free.
    ///
    /// Returns false when the tier is not recognised, the existing file is not a JSON object, or
    /// the write failed. A failed write is logged and reported rather than thrown.
    /// </summary>
    public static bool RecordConfirmedPlanTier(string serviceRoot, string? rawTier, DateTimeOffset nowUtc)
    {
        var normalized = NormalizeTier(rawTier);
        // An unrecognised tier never touches the file.
        if (normalized is null) return false;

        try
        {
            var path = PathFor(serviceRoot);
            for (var attempt = 0; attempt < MaxCompareAndSwapWrites; attempt++)
            {
                var inspected = File.Exists(path) ? File.ReadAllText(path) : null;
                JsonObject root;
                if (inspected is null)
                {
                    // A missing file: create one tagged with this answer and, if the directory was
                    // ever removed, the directory it belongs in.
                    Directory.CreateDirectory(serviceRoot);
                    // An empty root holds no confirmed tier, so ApplyAnswer always confirms the
                    // first answer, Free included.
                    root = new();
                }
                else if (JsonNode.Parse(inspected) is JsonObject existingRoot)
                {
                    root = existingRoot;
                }
                else
                {
                    // A policy file that is present but not a JSON object is never rewritten.
                    return false;
                }

                if (!ApplyAnswer(root, normalized, nowUtc))
                {
                    // The file already records this answer, so no rewrite is needed.
                    return true;
                }

                // The random name keeps concurrent writers from sharing one temporary file.
                var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporaryPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    var latest = File.Exists(path) ? File.ReadAllText(path) : null;
                    // Compare-and-swap: the file is read again after the temporary copy is
                    // written. If it no longer matches what this attempt started from, another
                    // writer got in first, so the loop retries on the fresh content instead of
                    // overwriting it. A file that is still missing reads as null on both sides and
                    // counts as unchanged.
                    if (!string.Equals(latest, inspected, StringComparison.Ordinal)) continue;

                    // Replacing the file with a rename means a reader sees either the old content
                    // or the new content, never a partly written file.
                    File.Move(temporaryPath, path, overwrite: true);
                    return true;
                }
                finally
                {
                    // After a successful move the temporary path no longer exists. This delete
                    // only clears up a copy that was abandoned by a retry or an exception.
                    try { File.Delete(temporaryPath); } catch { }
                }
            }

            // Reached when the file changed under all three attempts. This returns false with no
            // notice.
            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            // Malformed JSON in an existing file ends here too, as a JsonException, so it returns
            // false after a notice.
            Telemetry.CaptureNotice(
                "retention policy plan tier could not be persisted: " + error.GetType().Name,
                "agent.trash-retention",
                "trash-retention-policy-write-failed");
            return false;
        }
    }

    private const int MaxCompareAndSwapWrites = 3;

    /// <summary>
    /// Persists the operator's chosen custom Pro retention period inside the service root. The
    /// write is allowed only when the value is one of the allowed Pro retention periods and the
    /// existing policy records Pro; a value the file already holds is left alone. Returns whether
    /// the policy now records the requested length. A failed write is logged and reported rather
    /// than thrown.
    /// </summary>
    public static bool TrySetProRetentionDays(string serviceRoot, int days)
    {
        // Checked before any file access, so a disallowed value costs no I/O.
        if (!TrashRetentionPolicy.AllowedProRetentionDays.Contains(days)) return false;

        try
        {
            var path = PathFor(serviceRoot);
            for (var attempt = 0; attempt < MaxCompareAndSwapWrites; attempt++)
            {
                // This never creates the file; a tier has to be recorded first.
                if (!File.Exists(path)) return false;
                var inspected = File.ReadAllText(path);
                // A pending Free downgrade does not block this, because confirmedPlanTier still
                // reads Pro until the downgrade is confirmed.
                if (JsonNode.Parse(inspected) is not JsonObject root
                    || root["confirmedPlanTier"] is not JsonValue tierValue
                    || !tierValue.TryGetValue<string>(out var raw)
                    || NormalizeTier(raw) != TierPro)
                {
                    return false;
                }

                if (root["proRetentionDays"] is JsonValue daysValue
                    && daysValue.TryGetValue<int>(out var existing)
                    && existing == days)
                {
                    return true;
                }

                root["proRetentionDays"] = days;

                var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporaryPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    var latest = File.Exists(path) ? File.ReadAllText(path) : null;
                    if (!string.Equals(latest, inspected, StringComparison.Ordinal)) continue;

                    File.Move(temporaryPath, path, overwrite: true);
                    return true;
                }
                finally
                {
                    try { File.Delete(temporaryPath); } catch { }
                }
            }

            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            Telemetry.CaptureNotice(
                "retention policy Pro retention period could not be saved: " + error.GetType().Name,
                "folder-versions",
                "folder-versions-retention-write-failed");
            return false;
        }
    }

    private static bool ApplyAnswer(JsonObject root, string tier, DateTimeOffset nowUtc)
    {
        var currentConfirmed = root["confirmedPlanTier"] is JsonValue confirmedValue
            && confirmedValue.TryGetValue<string>(out var rawConfirmed)
            ? NormalizeTier(rawConfirmed)
            : null;
        var currentPending = root["pendingTier"] is JsonValue pendingValue && pendingValue.TryGetValue<string>(out var rawPending)
            ? NormalizeTier(rawPending)
            : null;
        DateTimeOffset? pendingFirstSeen = null;
        if (root["pendingFirstSeenUtc"] is JsonValue pendingAt && pendingAt.TryGetValue<string>(out var rawPendingFirstSeen)
            && DateTimeOffset.TryParse(rawPendingFirstSeen, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedPendingFirstSeen))
        {
            pendingFirstSeen = parsedPendingFirstSeen;
        }

        // Only a move from confirmed Pro to Free is delayed. A Free answer with no confirmed tier
        // is confirmed at once.
        if (currentConfirmed == TierPro && tier == TierFree)
        {
            // Example: the first Free answer arrives at 10:00. A Free answer at 10:00 the next day
            // confirms the downgrade, because exactly 24 hours counts. One at 09:59 still waits
            // and causes no write.
            if (currentPending == TierFree && pendingFirstSeen is { } first
                && nowUtc - first >= DowngradeConfirmationWindow)
            {
                // Confirmed at last: the same Free answer has been observed across the window.
                root.Remove("pendingTier");
                root.Remove("pendingFirstSeenUtc");
            }
            else if (currentPending == TierFree && pendingFirstSeen is not null)
            {
                // Still pending; the window has not elapsed since the first Free sighting.
                return false;
            }
            else
            {
                // The first Free sighting while confirmed is Pro: held until re-observed.
                root["pendingTier"] = TierFree;
                // Only the pending fields are written. confirmedPlanTier stays Pro and
                // confirmedAtUtc is left as it was, so retention keeps following Pro while the
                // downgrade waits.
                root["pendingFirstSeenUtc"] = nowUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
                return true;
            }
        }
        else
        {
            // Example: confirmed at 12:00, so the same answer at 12:59 is skipped and one at 13:00
            // rewrites the timestamp. A pending downgrade always forces a write so that it gets
            // cleared.
            if (currentConfirmed == tier && currentPending is null
                && root["confirmedAtUtc"] is JsonValue confirmedAt
                && confirmedAt.TryGetValue<string>(out var rawConfirmedAt)
                && DateTimeOffset.TryParse(rawConfirmedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var existingConfirmedAt)
                && nowUtc - existingConfirmedAt < TimeSpan.FromHours(1))
            {
                // Routine unchanged evidence must not rewrite the file more than once an hour.
                return false;
            }

            // Reached for an upgrade, an unchanged answer, or a Free answer with no confirmed Pro.
            // A Pro answer here cancels any pending downgrade.
            root.Remove("pendingTier");
            root.Remove("pendingFirstSeenUtc");
        }

        root["confirmedPlanTier"] = tier;
        root["confirmedAtUtc"] = nowUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
        return true;
    }
}
