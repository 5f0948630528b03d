using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VellaTor.Agent;

/// <summary>
/// Operator diagnostics for the upload-retry queue (hygiene audit §6.2 Axis 1).
///
/// THE INVARIANT THIS CLASS EXISTS TO ENFORCE: a persisted queue row is never
/// evidence. In particular `uploaded_at_utc IS NOT NULL` only means THIS client
/// marked its own attempt delivered; it is not relay persistence, and it carries
/// no assertion that the payload still exists on the relay or was downloaded by
/// any peer.
///
/// Everything here opens queue files READ-ONLY, so it is safe while a process may own them.
/// PreviewQuarantine/PreviewRelease only count what a quarantine or release would
/// touch; they never perform the mutation.
/// </summary>
internal static class UploadQueueRecovery
{
    private static readonly string[] QueueDbCandidates =
    [
        Path.Combine(".vellator", "queue", "upload-queue.db"),
        Path.Combine(".vellator", "agent-queue.db"),
    ];

    /// <summary>
    /// Accepts either the database file itself or the client data directory.
    /// </summary>
    public static string? ResolveQueueDbPath(string arg)
    {
        // Relative paths resolve against the process working directory, so the same argument can
        // name different files depending on where the tool is launched.
        var full = Path.GetFullPath(arg);
        // An existing file is returned as-is without checking that it is a queue database; a bad
        // file only fails later, when it is opened.
        if (File.Exists(full))
        {
            return full;
        }

        if (!Directory.Exists(full))
        {
            return null;
        }

        // Candidates are tried in array order and the first existing file wins, so if both layouts
        // are present the queue/upload-queue.db path is used.
        foreach (var candidate in QueueDbCandidates)
        {
            var path = Path.Combine(full, candidate);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// A literal path prefix matches its exact relative path OR anything under it
    /// as a whole directory — never a sibling that merely shares its leading characters.
    /// </summary>
    public static string PrefixPredicateSql(string parameterName) =>
        $"(relative_path = {parameterName} OR substr(relative_path, 1, length({parameterName}) + 1) = {parameterName} || '/')";

    /// <summary>
    /// NTFS (and macOS's default APFS) resolve case-only spellings as the same directory, so SQLite's
    /// exact, default-collation string comparison would let a case-only spelling of a
    /// quarantined prefix slip past. This only matters on a case-insensitive host
    /// filesystem (on a case-sensitive Linux volume the sibling really is a distinct
    /// directory). Used for release matching; quarantine matching stays exact.
    /// </summary>
    public static string PrefixPredicateSqlCaseInsensitive(string parameterName) =>
        $"(lower(relative_path) = lower({parameterName}) OR substr(lower(relative_path), 1, length({parameterName}) + 1) = lower({parameterName}) || '/')";

    /// <summary>
    /// Trims surrounding whitespace and every trailing slash, e.g. " docs/ " and "docs//" both
    /// become "docs", so the prefix predicates can append exactly one '/'.
    /// </summary>
    public static string NormalizePrefix(string prefix) => prefix.Trim().TrimEnd('/');

    private static SqliteConnection OpenReadOnly(string dbPath)
    {
        // ReadOnly mode never creates a missing file; opening fails instead, so a wrong path
        // cannot leave an empty database behind.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ConnectionString);
        connection.Open();
        return connection;
    }

    public sealed record AuditBucket(long Rows, long Bytes);

    public sealed record QuarantinePolicyInfo(string Prefix, string Reason, string CreatedAtUtc);

    public sealed record AuditReport(
        string DbPath,
        int SchemaVersion,
        bool HasQuarantineColumns,
        bool HasQuarantineTable,
        AuditBucket Total,
        AuditBucket Pending,
        AuditBucket MarkedUploaded,
        AuditBucket Quarantined,
        IReadOnlyList<QuarantinePolicyInfo> Policies,
        string? Prefix,
        AuditBucket? PrefixTotal,
        AuditBucket? PrefixPending,
        AuditBucket? PrefixMarkedUploaded,
        AuditBucket? PrefixQuarantined)
    {
        /// <summary>
        /// Defaults to zero so a report built without this init still renders a protected line.
        /// </summary>
        public AuditBucket ProtectedPendingApply { get; init; } = new(0, 0);

        public AuditBucket? PrefixProtectedPendingApply { get; init; }
    }

    /// <summary>
    /// Pure-additive lifecycle buckets for the data-loss safeguard (§6.2 Axis 4).
    /// Evaluated against the full population AND, when requested, restricted to one prefix tree.
    /// </summary>
    public static AuditReport ReadAudit(string dbPath, string? prefix)
    {
        using var connection = OpenReadOnly(dbPath);

        int schemaVersion;
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA user_version;";
            schemaVersion = Convert.ToInt32(pragma.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        var hasQuarantineColumns = HasColumn(connection, "upload_queue", "quarantined_at_utc");
        var hasQuarantineTable = HasTable(connection, "upload_queue_quarantine");

        // A file without the quarantine column has nothing flagged, so "0" matches no rows and "1"
        // treats every row as unflagged.
        string flaggedFilter = hasQuarantineColumns ? "quarantined_at_utc IS NOT NULL" : "0";
        string pendingFilter = hasQuarantineColumns ? "quarantined_at_utc IS NULL" : "1";
        // §6.1: only rows eligible for THIS client's own apply path count as pending.
        string applyEligibilityFilter = PendingApplyEligibilitySql(connection);
        const string StillQueued = "uploaded_at_utc IS NULL";
        // Unlike pending, this counts every pinned row whatever its uploaded or quarantine state,
        // so it can overlap the marked-uploaded and quarantined buckets.
        string protectedPendingFilter = HasColumn(connection, "upload_queue", "version_conflict_pending_apply")
            ? "version_conflict_pending_apply = 1"
            : "0";

        var total = bucketExact("upload_queue", "1", null);
        // Pending needs all three conditions: not yet uploaded, not flagged, and not pinned for
        // apply. Dropping any one would count rows the drain path never touches.
        var pending = bucketExact("upload_queue", $"{StillQueued} AND {pendingFilter} AND {applyEligibilityFilter}", null);
        var markedUploaded = bucketExact("upload_queue", "uploaded_at_utc IS NOT NULL", null);
        var quarantined = bucketRetentionView(null);

        var policies = ReadPolicies(connection, hasQuarantineTable);

        AuditBucket? prefixTotal = null;
        AuditBucket? prefixPending = null;
        AuditBucket? prefixMarked = null;
        AuditBucket? prefixQuarantined = null;
        string? normalizedPrefix = null;
        // A whitespace-only prefix is treated as no prefix, so every Prefix* bucket stays null and
        // FormatAuditReport skips the prefix lines.
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            normalizedPrefix = NormalizePrefix(prefix);
            // The placeholder name must match the "$prefix" that bucketExact binds; a different
            // name would leave the parameter unbound.
            var predicate = PrefixPredicateSql("$prefix");
            prefixTotal = bucketExact("upload_queue", predicate, normalizedPrefix);
            prefixPending = bucketExact("upload_queue", $"{predicate} AND {StillQueued} AND {pendingFilter} AND {applyEligibilityFilter}", normalizedPrefix);
            prefixMarked = bucketExact("upload_queue", $"{predicate} AND uploaded_at_utc IS NOT NULL", normalizedPrefix);
            prefixQuarantined = bucketRetentionView(normalizedPrefix);
        }

        return new AuditReport(
            dbPath, schemaVersion, hasQuarantineColumns, hasQuarantineTable,
            total, pending, markedUploaded, quarantined, policies,
            normalizedPrefix, prefixTotal, prefixPending, prefixMarked, prefixQuarantined)
        {
            ProtectedPendingApply = bucketExact("upload_queue", protectedPendingFilter, null),
            PrefixProtectedPendingApply = normalizedPrefix is null
                ? null
                : bucketExact("upload_queue", protectedPendingFilter + " AND " + PrefixPredicateSql("$prefix"), normalizedPrefix),
        };

        AuditBucket bucketExact(string table, string where, string? boundPrefix)
        {
            using var cmd = connection.CreateCommand();
            // COUNT(*) always yields exactly one row, so the single Read succeeds; COALESCE turns
            // the NULL that SUM gives over zero rows into 0, which GetInt64 can read.
            cmd.CommandText = $"SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM {table} WHERE {where};";
            if (boundPrefix is not null)
            {
                cmd.Parameters.AddWithValue("$prefix", boundPrefix);
            }

            using var reader = cmd.ExecuteReader();
            reader.Read();
            return new AuditBucket(reader.GetInt64(0), reader.GetInt64(1));
        }

        AuditBucket bucketRetentionView(string? boundPrefix)
        {
            // Each table is counted by the predicate MATCHING ITS SCHEMA, not assumed present:
            // a pre-v5 file has upload_queue.quarantined_at_utc but no upload_queue_quarantine
            // table. Checking existence per-table keeps the audit correct through the
            // v4→v5 store migration window too.
            var fromQueue = bucketExact("upload_queue", boundPrefix is null ? flaggedFilter : flaggedFilter + " AND " + PrefixPredicateSql("$prefix"), boundPrefix);
            // Without the side table, the flagged rows in upload_queue are the whole quarantined
            // population.
            if (!hasQuarantineTable)
            {
                return fromQueue;
            }

            var fromQuarantine = bucketExact("upload_queue_quarantine", boundPrefix is null ? "1" : PrefixPredicateSql("$prefix"), boundPrefix);
            // Rows and bytes from both tables are summed, e.g. 3 flagged rows of 100 bytes plus 2
            // moved rows of 50 bytes gives 5 rows and 150 bytes.
            return new AuditBucket(fromQueue.Rows + fromQuarantine.Rows, fromQueue.Bytes + fromQuarantine.Bytes);
        }
    }

    /// <summary>
    /// SQL fragment restricting `upload_queue` candidate rows to those not pinned
    /// `version_conflict_pending_apply = 1`; a file without that column has no pinned rows.
    /// </summary>
    private static string PendingApplyEligibilitySql(SqliteConnection connection)
    {
        // A file without the pin column cannot have pinned rows, so "1" keeps every row eligible.
        if (!HasColumn(connection, "upload_queue", "version_conflict_pending_apply"))
        {
            return "1";
        }

        return "version_conflict_pending_apply = 0";
    }

    private static IReadOnlyList<QuarantinePolicyInfo> ReadPolicies(SqliteConnection connection, bool hasQuarantineTable)
    {
        // Policies are read only when the quarantine table exists as well, so a file with only the
        // policy table reports none.
        if (!hasQuarantineTable || !HasTable(connection, "upload_queue_quarantine_policy"))
        {
            return Array.Empty<QuarantinePolicyInfo>();
        }

        using var cmd = connection.CreateCommand();
        // Sorted by prefix so repeated runs list policies in a stable order.
        cmd.CommandText = "SELECT prefix, reason, created_at_utc FROM upload_queue_quarantine_policy ORDER BY prefix;";
        using var reader = cmd.ExecuteReader();
        var policies = new List<QuarantinePolicyInfo>();
        while (reader.Read())
        {
            policies.Add(new QuarantinePolicyInfo(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2)));
        }

        return policies;
    }

    /// <summary>
    /// Renders the §6.2 Axis 4 read-only safeguard audit. Safe to call while a
    /// process owns the data directory — nothing here opens writable or mutates.
    /// </summary>
    public static string FormatAuditReport(AuditReport report)
    {
        var output = new List<string>
        {
            $"[queue-audit] db={report.DbPath}",
            $"[queue-audit] schema=v{report.SchemaVersion} quarantine-table={(report.HasQuarantineTable ? "present" : "absent (pre-v5)")}",
            $"[queue-audit] live-queue rows={report.Total.Rows} bytes={report.Total.Bytes}",
            $"[queue-audit] pending (drainable) rows={report.Pending.Rows} bytes={report.Pending.Bytes}",
            $"[queue-audit] protected pending-apply (non-drainable) rows={report.ProtectedPendingApply.Rows} bytes={report.ProtectedPendingApply.Bytes}",
            $"[queue-audit] marked-uploaded (client-side mark, NOT relay proof) rows={report.MarkedUploaded.Rows} bytes={report.MarkedUploaded.Bytes}",
            $"[queue-audit] quarantined (frozen, non-drainable) rows={report.Quarantined.Rows} bytes={report.Quarantined.Bytes}",
        };

        // An explicit "none" line lets the operator tell no policies apart from a report that was
        // cut short.
        if (report.Policies.Count == 0)
        {
            output.Add("[queue-audit] active quarantine policies: none");
        }
        else
        {
            foreach (var policy in report.Policies)
            {
                output.Add($"[queue-audit] active quarantine policy: '{policy.Prefix}/' reason='{policy.Reason}' since={policy.CreatedAtUtc}");
            }
        }

        if (report.Prefix is not null)
        {
            // The null-forgiving operators rely on ReadAudit setting every prefix bucket whenever
            // Prefix is set; a report built another way must do the same.
            output.Add($"[queue-audit] prefix '{report.Prefix}/': live rows={report.PrefixTotal!.Rows} bytes={report.PrefixTotal.Bytes}");
            output.Add($"[queue-audit] prefix '{report.Prefix}/': pending rows={report.PrefixPending!.Rows} bytes={report.PrefixPending.Bytes}");
            output.Add($"[queue-audit] prefix '{report.Prefix}/': protected pending-apply rows={report.PrefixProtectedPendingApply!.Rows} bytes={report.PrefixProtectedPendingApply.Bytes}");
            output.Add($"[queue-audit] prefix '{report.Prefix}/': marked-uploaded rows={report.PrefixMarkedUploaded!.Rows} bytes={report.PrefixMarkedUploaded.Bytes}");
            output.Add($"[queue-audit] prefix '{report.Prefix}/': quarantined rows={report.PrefixQuarantined!.Rows} bytes={report.PrefixQuarantined.Bytes}");
        }

        output.Add("[queue-audit] read-only: no rows were modified or deleted.");
        return string.Join(Environment.NewLine, output);
    }

    public sealed record MutationPreview(
        int SchemaVersion,
        bool SchemaAheadOfBuild,
        long MatchRows,
        long MatchBytes,
        long ExactMatchRows,
        IReadOnlyList<string> CaseInsensitiveCandidates,
        IReadOnlyList<QuarantinePolicyInfo> ActivePolicies);

    /// <summary>
    /// Dry-run of a quarantine (§6.2 Axis 4): counts exactly the rows a quarantine
    /// WOULD freeze and reports active policies/schema version — no file
    /// is opened writable and nothing is created.
    /// </summary>
    public static MutationPreview PreviewQuarantine(string dbPath, string prefix) =>
        Preview(dbPath, prefix, forRelease: false);

    /// <summary>
    /// Dry-run of a release (§6.2 Axis 4): counts exactly the rows a release
    /// WOULD return to live — no file is opened writable and nothing
    /// is created or removed.
    /// </summary>
    public static MutationPreview PreviewRelease(string dbPath, string prefix) =>
        Preview(dbPath, prefix, forRelease: true);

    private static MutationPreview Preview(string dbPath, string prefix, bool forRelease)
    {
        using var connection = OpenReadOnly(dbPath);

        int schemaVersion;
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA user_version;";
            schemaVersion = Convert.ToInt32(pragma.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        var hasQuarantineColumns = HasColumn(connection, "upload_queue", "quarantined_at_utc");
        var hasQuarantineTable = HasTable(connection, "upload_queue_quarantine");
        var normalizedPrefix = NormalizePrefix(prefix);

        long rows = 0;
        long bytes = 0;
        long exactRows = 0;

        string sourceTable;
        string exactWhere;
        string exactCountWhere;
        // Release reads from the side table when it exists, otherwise from flagged rows in
        // upload_queue; a file with neither has nothing to release, and "0" marks that.
        if (forRelease)
        {
            sourceTable = hasQuarantineTable ? "upload_queue_quarantine" : "upload_queue";
            // Release matches case-insensitively (a case-only spelling names the same
            // directory on a case-insensitive filesystem); the exact count uses the
            // case-sensitive predicate so the operator can see any difference.
            exactWhere = hasQuarantineTable
                ? PrefixPredicateSqlCaseInsensitive("$prefix")
                : (hasQuarantineColumns ? $"quarantined_at_utc IS NOT NULL AND {PrefixPredicateSqlCaseInsensitive("$prefix")}" : "0");
            exactCountWhere = hasQuarantineTable
                ? PrefixPredicateSql("$prefix")
                : (hasQuarantineColumns ? $"quarantined_at_utc IS NOT NULL AND {PrefixPredicateSql("$prefix")}" : "0");
        }
        else
        {
            // Quarantine picks the same rows the pending bucket counts, limited to the prefix
            // tree, so a pinned, flagged or uploaded row is never counted as frozen twice.
            sourceTable = "upload_queue";
            string unflaggedFilter = hasQuarantineColumns ? "quarantined_at_utc IS NULL" : "1";
            exactWhere = $"uploaded_at_utc IS NULL AND {unflaggedFilter} AND {PendingApplyEligibilitySql(connection)} AND {PrefixPredicateSql("$prefix")}";
            // For quarantine the exact count is the match count, so ExactMatchRows always equals
            // MatchRows here.
            exactCountWhere = exactWhere;
        }

        // The "0" sentinel skips the query and leaves the counts at zero rather than sending a
        // WHERE that cannot match.
        if (exactWhere != "0")
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM {sourceTable} WHERE {exactWhere};";
            cmd.Parameters.AddWithValue("$prefix", normalizedPrefix);
            using var reader = cmd.ExecuteReader();
            reader.Read();
            rows = reader.GetInt64(0);
            bytes = reader.GetInt64(1);
        }

        if (exactCountWhere != "0")
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM {sourceTable} WHERE {exactCountWhere};";
            cmd.Parameters.AddWithValue("$prefix", normalizedPrefix);
            // This query only counts rows, so bytes are reported for the case-insensitive match
            // alone.
            exactRows = Convert.ToInt64(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
        }

        // Diagnostics only, never matched for mutation: other distinct stored
        // spellings of this same conceptual prefix that differ only in ASCII case
        // (NTFS folds these to one directory; a case-sensitive Linux volume treats
        // them as genuinely distinct paths). Capped small — this is a human aid, not a full tree scan.
        IReadOnlyList<string> candidates;
        // Other spellings are looked up only when nothing matched; a non-empty match returns no
        // candidates even if other spellings exist.
        if (rows > 0)
        {
            candidates = Array.Empty<string>();
        }
        else
        {
            candidates = FindCaseInsensitiveCandidates(connection, normalizedPrefix, hasQuarantineTable);
        }

        return new MutationPreview(
            schemaVersion,
            schemaVersion > 8,
            rows,
            bytes,
            exactRows,
            candidates,
            ReadPolicies(connection, hasQuarantineTable));
    }

    private static IReadOnlyList<string> FindCaseInsensitiveCandidates(SqliteConnection connection, string normalizedPrefix, bool hasQuarantineTable)
    {
        // An empty prefix, such as one that was only "/", would match every path start, so no
        // candidates are reported for it.
        if (normalizedPrefix.Length == 0)
        {
            return Array.Empty<string>();
        }

        var distinctSpellings = new SortedSet<string>(StringComparer.Ordinal);
        // Both tables are scanned when the side table exists, so a spelling that only survives in
        // quarantine still shows up.
        string[] tables = hasQuarantineTable ? ["upload_queue", "upload_queue_quarantine"] : ["upload_queue"];
        foreach (var table in tables)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"""
                SELECT DISTINCT substr(relative_path, 1, length($prefix))
                FROM {table}
                WHERE lower(substr(relative_path, 1, length($prefix))) = lower($prefix)
                  AND (length(relative_path) = length($prefix) OR substr(relative_path, length($prefix) + 1, 1) = '/')
                LIMIT 5;
                """;
            cmd.Parameters.AddWithValue("$prefix", normalizedPrefix);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                distinctSpellings.Add(reader.GetString(0));
            }
        }

        // SQLite's own DISTINCT does not dedupe across two tables,
        // so the dedupe happens in .NET above.
        distinctSpellings.Remove(normalizedPrefix);
        // The set sorts ordinally, so the five kept are the first five in ordinal order, not the
        // first found.
        return distinctSpellings.Take(5).ToList();
    }

    public sealed record RemoteFileRecord(
        string RelativePath,
        string ContentHash,
        bool IsDeleted,
        int Version);

    /// <summary>
    /// Relay-confirmation primitive: the latest manifest record per path by `version`.
    /// A strictly-higher version wins; an EQUAL version with a conflicting
    /// (`is_deleted`, `content_hash`) pair is a broken manifest, not a race one
    /// tiebreaking rule can resolve either way.
    /// </summary>
    public static IReadOnlyDictionary<string, RemoteFileRecord> SelectLatestByPath(
        IReadOnlyList<RemoteFileRecord> records)
    {
        // Keys ignore case, so records for "A/x" and "a/x" compete as one path, and classification
        // later finds a row under either spelling.
        var latest = new Dictionary<string, RemoteFileRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            if (!latest.TryGetValue(record.RelativePath, out var existing))
            {
                latest[record.RelativePath] = record;
                continue;
            }

            // A lower version than the one held is dropped without a check, so only equal versions
            // can raise the ambiguity error.
            if (record.Version > existing.Version)
            {
                latest[record.RelativePath] = record;
            }
            else if (record.Version == existing.Version)
            {
                // A compatible duplicate keeps the record seen first; hashes are compared ignoring
                // case, so "AB12" and "ab12" agree.
                var compatible = record.IsDeleted == existing.IsDeleted
                    && string.Equals(record.ContentHash, existing.ContentHash, StringComparison.OrdinalIgnoreCase);
                if (!compatible)
                {
                    // A conflicting same-version pair cannot honestly tell which side is
                    // "latest" — this tool must reject rather than pick a side to present as fact.
                    throw new InvalidDataException(
                        $"Relay manifest is ambiguous: '{record.RelativePath}' has two v{record.Version} " +
                        "records with conflicting content.");
                }
            }
        }

        return latest;
    }

    public enum RemoteUploadStatus
    {
        /// <summary>The relay manifest's latest version of this path has this exact content hash.</summary>
        ManifestConfirmed,

        /// <summary>The relay manifest's latest version of this path has a DIFFERENT content hash (superseded).</summary>
        ManifestSuperseded,

        /// <summary>The relay manifest's latest version of this path is a delete (<c>is_deleted</c>).</summary>
        ManifestTombstoned,

        /// <summary>No relay manifest record exists for this path at all.</summary>
        ManifestAbsent,

        /// <summary>The verify command's name for <see cref="ManifestConfirmed"/>.</summary>
        Confirmed = ManifestConfirmed,
    }

    public sealed record UploadedQueueRow(string RelativePath, string ContentHash);

    /// <summary>
    /// Rows this client's own store already claims are delivered
    /// (<c>uploaded_at_utc IS NOT NULL</c>) — never a remote/relay fact, exactly the
    /// confusion the rest of this type warns against. Deleted-marker rows (empty
    /// <c>content_hash</c>) are deliberately KEPT for this offline pairing pass: they have
    /// no hash of their own to compare against the relay manifest, so
    /// <see cref="ClassifyAgainstServer"/> reports them as <see cref="RemoteUploadStatus.ManifestTombstoned"/>
    /// when the manifest's latest version of that path is a delete, and
    /// <see cref="RemoteUploadStatus.ManifestAbsent"/>/<see cref="RemoteUploadStatus.ManifestSuperseded"/>
    /// otherwise — rather than being silently skipped.
    /// </summary>
    public static IReadOnlyList<UploadedQueueRow> ReadMarkedUploadedRows(string dbPath, string? prefix)
    {
        using var db = OpenReadOnly(dbPath);
        using var cmd = db.CreateCommand();
        var where = "uploaded_at_utc IS NOT NULL";
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            where += " AND " + PrefixPredicateSql("$prefix");
            cmd.Parameters.AddWithValue("$prefix", NormalizePrefix(prefix));
        }

        cmd.CommandText = $"SELECT relative_path, content_hash FROM upload_queue WHERE {where} ORDER BY relative_path;";
        using var reader = cmd.ExecuteReader();
        var rows = new List<UploadedQueueRow>();
        while (reader.Read())
        {
            rows.Add(new UploadedQueueRow(reader.GetString(0), reader.GetString(1)));
        }

        return rows;
    }

    public static IReadOnlyList<(UploadedQueueRow Row, RemoteUploadStatus Status)> ClassifyAgainstServer(
        IReadOnlyList<UploadedQueueRow> rows,
        IReadOnlyList<RemoteFileRecord> serverRecords)
    {
        // Building the latest map first means one ambiguous path in the manifest throws, and no
        // row gets classified.
        IReadOnlyDictionary<string, RemoteFileRecord> latest = SelectLatestByPath(serverRecords);
        var results = new List<(UploadedQueueRow Row, RemoteUploadStatus Status)>(rows.Count);
        foreach (var row in rows)
        {
            // Order matters: a delete is checked before the hash, so a row whose latest server
            // version is a delete is tombstoned even if the hashes match.
            if (!latest.TryGetValue(row.RelativePath, out var server))
            {
                results.Add((row, RemoteUploadStatus.ManifestAbsent));
            }
            else if (server.IsDeleted)
            {
                results.Add((row, RemoteUploadStatus.ManifestTombstoned));
            }
            else if (string.Equals(server.ContentHash, row.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                results.Add((row, RemoteUploadStatus.ManifestConfirmed));
            }
            else
            {
                results.Add((row, RemoteUploadStatus.ManifestSuperseded));
            }
        }

        return results;
    }

    /// <summary>
    /// Renders the relay-side pairing pass. Manifest confirmation is a DIFFERENT claim
    /// than either the client-side mark or relay-stored proof of the payload.
    /// </summary>
    public static string FormatVerifyReport(IReadOnlyList<(UploadedQueueRow Row, RemoteUploadStatus Status)> results, int sampleLimit)
    {
        var counts = new Dictionary<RemoteUploadStatus, int>();
        foreach (var (_, status) in results)
        {
            // GetValueOrDefault starts absent statuses at 0, so every status line prints a number
            // even when no row has it.
            counts[status] = counts.GetValueOrDefault(status) + 1;
        }

        var output = new List<string>
        {
            $"[queue-verify] client-marked-uploaded rows checked: {results.Count}",
            $"[queue-verify] MANIFEST-CONFIRMED (relay manifest records this path+hash): {counts.GetValueOrDefault(RemoteUploadStatus.ManifestConfirmed)}",
            $"[queue-verify] MANIFEST-SUPERSEDED (manifest's latest version has a different hash): {counts.GetValueOrDefault(RemoteUploadStatus.ManifestSuperseded)}",
            $"[queue-verify] MANIFEST-TOMBSTONED (manifest's latest version is a delete): {counts.GetValueOrDefault(RemoteUploadStatus.ManifestTombstoned)}",
            $"[queue-verify] MANIFEST-ABSENT (no manifest record — the client-side mark is unproven): {counts.GetValueOrDefault(RemoteUploadStatus.ManifestAbsent)}",
            "[queue-verify] NOTE: manifest confirmation = the relay ACCEPTED and recorded the upload. It does not",
            "[queue-verify]       prove the transient payload is still stored on the relay, nor that any peer downloaded it.",
        };

        var nonConfirmed = 0;
        foreach (var (row, status) in results)
        {
            if (status == RemoteUploadStatus.ManifestConfirmed)
            {
                continue;
            }

            // The elision line appears only when another non-confirmed row remains; with
            // sampleLimit 0 or below, no row is listed and the first non-confirmed row prints it.
            if (nonConfirmed >= sampleLimit)
            {
                output.Add($"[queue-verify] … further non-confirmed rows elided (sample limit {sampleLimit}).");
                break;
            }

            output.Add($"[queue-verify] {status}: {row.RelativePath} hash={row.ContentHash}");
            nonConfirmed++;
        }

        output.Add("[queue-verify] read-only: no queue rows and no relay data were modified.");
        return string.Join(Environment.NewLine, output);
    }

    private static bool HasTable(SqliteConnection connection, string tableName)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        cmd.Parameters.AddWithValue("$name", tableName);
        // ExecuteScalar gives null when no row matches, which is what makes a missing table read
        // as false.
        return cmd.ExecuteScalar() is not null;
    }

    private static bool HasColumn(SqliteConnection connection, string tableName, string columnName)
    {
        using var cmd = connection.CreateCommand();

        // PRAGMA does not accept bound parameters for its argument.
        cmd.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of table_info is the column name. SQLite treats column names
            // case-insensitively, so the match does too.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
