/*
 * Runs operator commands against the upload-queue DB and returns an exit code; all text goes to
 * the supplied writer. Audit, quarantine and release read and format through UploadQueueRecovery,
 * while only quarantine and release write, through DurableUploadQueueStore. Quarantine and release
 * share one path: parse options, resolve the DB, normalize the prefix, take a read-only preview,
 * then apply refusal checks in a fixed order before a store is constructed. Remote verify reads
 * client-marked rows, configures KeyedContentIdentity, fetches the relay manifest with a bearer
 * token and folder header, and classifies each row against it.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Agent;

/// <summary>
/// Service-CLI operator recovery for the durable upload queue. Four commands — audit, quarantine,
/// release, remote-verify — each with explicit exit codes. A mutating run refuses (by reporting
/// "expected N but found M") unless the caller states with --expect-count exactly how many rows the
/// prefix matches; a --dry-run reports the same numbers without changing anything.
///
/// Exit contract: 0 success/no-op · 2 usage or no DB found · 3 remote-verify found problems ·
/// 4 precondition refused (expected-count mismatch, schema ahead of this build, overlapping
/// quarantine policy) · 5 relay read failed during remote-verify.
/// </summary>
internal static class UploadQueueRecoveryCli
{
    public const int ExitOk = 0;
    public const int ExitUsage = 2;
    public const int ExitDiscrepancies = 3;
    public const int ExitPreconditionFailed = 4;
    public const int ExitRemoteError = 5;
    /// <summary>
    /// Sent as a default header on every relay request, next to the bearer token, carrying the
    /// trimmed folder id.
    /// </summary>
    private const string FolderIdHeaderName = "X-Folder-Id";

    /// <summary>
    /// args[0] picks the command; an empty array or an unknown name returns ExitUsage without
    /// writing anything. readAccessToken is called only by the remote-verify path, and only after a
    /// queue DB has been found.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, Func<string> readAccessToken)
    {
        var command = args.Length > 0 ? args[0] : string.Empty;
        return command switch
        {
            "queue-audit" => RunAudit(args, output),
            "queue-quarantine" => RunQuarantineOrRelease(args, output, isQuarantine: true),
            "queue-release" => RunQuarantineOrRelease(args, output, isQuarantine: false),
            "queue-verify-remote" => await RunVerifyRemoteAsync(args, output, readAccessToken),
            _ => ExitUsage,
        };
    }

    /// <summary>
    /// Positional excludes the command name. UnknownOption keeps only the last bad option seen, and
    /// ExpectCountInvalid marks an --expect-count with no integer after it.
    /// </summary>
    private sealed record ParsedOptions(
        List<string> Positional,
        int? ExpectCount,
        bool ExpectCountInvalid,
        string? Reason,
        bool DryRun,
        string? UnknownOption);

    /// <summary>
    /// Scans from index 1 so the command name is skipped, and flags may sit anywhere among
    /// positionals. Example: ["queue-release","root","docs","--expect-count","3","--dry-run"] gives
    /// Positional [root, docs], ExpectCount 3, DryRun true. A repeated flag keeps its last value.
    /// </summary>
    private static ParsedOptions ParseOptions(string[] args)
    {
        var positional = new List<string>();
        int? expectCount = null;
        var expectCountInvalid = false;
        string? reason = null;
        var dryRun = false;
        string? unknownOption = null;

        for (var i = 1; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg == "--expect-count")
            {
                // On a failed parse the index is not advanced, so "--expect-count abc" also adds
                // "abc" as a positional. int.TryParse accepts a sign, so "-1" parses and is
                // rejected later by range checks.
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out var parsed))
                {
                    expectCount = parsed;
                    i++;
                }
                else
                {
                    expectCountInvalid = true;
                }
            }
            else if (arg == "--reason")
            {
                if (i + 1 < args.Length)
                {
                    reason = args[i + 1];
                    i++;
                }
                else
                {
                    // A trailing --reason with no value is reported as incomplete through the
                    // unknown-option path, which leads to usage output.
                    unknownOption = arg;
                }
            }
            else if (arg == "--dry-run")
            {
                dryRun = true;
            }
            else if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Any other token starting with "--" is unknown, even where a positional was
                // meant.
                unknownOption = arg;
            }
            else
            {
                positional.Add(arg);
            }
        }

        return new ParsedOptions(positional, expectCount, expectCountInvalid, reason, dryRun, unknownOption);
    }

    /// <summary>
    /// Reads args directly instead of through ParseOptions, so args[2] is passed on as the prefix
    /// without normalization and any further arguments are ignored.
    /// </summary>
    private static int RunAudit(string[] args, TextWriter output)
    {
        if (args.Length < 2)
        {
            output.WriteLine("[queue-audit] Usage: VellaTor.Agent queue-audit <queueDb|syncRoot> [relativePrefix]");
            return ExitUsage;
        }

        var dbPath = UploadQueueRecovery.ResolveQueueDbPath(args[1]);
        if (dbPath is null)
        {
            output.WriteLine($"[queue-audit] No upload-queue DB found at or under '{args[1]}'. Nothing was created.");
            return ExitUsage;
        }

        var prefix = args.Length >= 3 ? args[2] : null;
        output.WriteLine(UploadQueueRecovery.FormatAuditReport(UploadQueueRecovery.ReadAudit(dbPath, prefix)));
        return ExitOk;
    }

    private static int RunQuarantineOrRelease(string[] args, TextWriter output, bool isQuarantine)
    {
        var tag = isQuarantine ? "[queue-quarantine]" : "[queue-release]";

        void WriteUsage()
        {
            output.WriteLine(isQuarantine
                ? $"{tag} Usage: VellaTor.Agent queue-quarantine <queueDb|syncRoot> <relativePrefix> --expect-count <N> [--reason <text>] [--dry-run]"
                : $"{tag} Usage: VellaTor.Agent queue-release <queueDb|syncRoot> <relativePrefix> --expect-count <N> [--dry-run]");
            output.WriteLine($"{tag} --expect-count must equal the exact number of rows the prefix matches; any mismatch changes nothing.");
        }

        var parsed = ParseOptions(args);
        // Both the unknown-option and invalid-count messages can print in one run, before the
        // shared usage text.
        if (parsed.Positional.Count < 2 || parsed.ExpectCountInvalid || parsed.UnknownOption is not null)
        {
            if (parsed.UnknownOption is not null)
            {
                output.WriteLine($"{tag} Unknown or incomplete option: {parsed.UnknownOption}");
            }
            if (parsed.ExpectCountInvalid)
            {
                output.WriteLine($"{tag} --expect-count requires an integer value.");
            }
            WriteUsage();
            return ExitUsage;
        }

        var dbPath = UploadQueueRecovery.ResolveQueueDbPath(parsed.Positional[0]);
        if (dbPath is null)
        {
            output.WriteLine($"{tag} No upload-queue DB found at or under '{parsed.Positional[0]}'. Nothing was created.");
            return ExitUsage;
        }

        // Normalize the prefix before it is used for either the mutation or its preview.
        var prefix = UploadQueueRecovery.NormalizePrefix(parsed.Positional[1]);
        // The empty check runs on the normalized value, so input that normalizes away is refused
        // just like an empty argument.
        if (prefix.Length == 0)
        {
            output.WriteLine($"{tag} Refusing an empty prefix — name the subtree explicitly.");
            return ExitUsage;
        }

        // A mutation MUST declare how many rows the operator expects it to change; a mismatch
        // refuses the whole run.
        if (!parsed.DryRun && parsed.ExpectCount is null)
        {
            output.WriteLine($"{tag} --expect-count is required for a mutating run: state exactly how many rows you expect the prefix to match.");
            WriteUsage();
            return ExitUsage;
        }
        // The pattern is false for a null count, so a dry-run without --expect-count passes. Zero
        // is allowed for release but not for quarantine.
        if (parsed.ExpectCount is < 0 || (isQuarantine && parsed.ExpectCount == 0))
        {
            output.WriteLine(isQuarantine
                ? $"{tag} --expect-count must be at least 1 — quarantining zero rows is never a meaningful success."
                : $"{tag} --expect-count must not be negative.");
            return ExitUsage;
        }

        // The preview is taken before any refusal, so the schema, policy and match report below is
        // printed even when the run is then refused.
        var preview = isQuarantine
            ? UploadQueueRecovery.PreviewQuarantine(dbPath, prefix)
            : UploadQueueRecovery.PreviewRelease(dbPath, prefix);

        output.WriteLine($"{tag} db={dbPath}");
        output.WriteLine($"{tag} schema=v{preview.SchemaVersion}");
        foreach (var policy in preview.ActivePolicies)
        {
            output.WriteLine($"{tag} active quarantine policy: '{policy.Prefix}/' reason='{policy.Reason}' since={policy.CreatedAtUtc}");
        }
        output.WriteLine(isQuarantine
            ? $"{tag} pending rows at or under '{prefix}/' (exact case): {preview.MatchRows} row(s), {preview.MatchBytes} bytes"
            : $"{tag} quarantined rows at or under '{prefix}/' (case-insensitive path boundary): {preview.MatchRows} row(s), {preview.MatchBytes} bytes");
        // When nothing matches, it lists queue prefixes that differ only in case, to help the
        // operator retype the prefix.
        if (preview.MatchRows == 0)
        {
            output.WriteLine(isQuarantine
                ? $"{tag} the exact case-sensitive prefix '{prefix}' matched 0 rows."
                : $"{tag} the case-insensitive prefix '{prefix}' matched 0 quarantined rows.");
            foreach (var candidate in preview.CaseInsensitiveCandidates)
            {
                output.WriteLine($"{tag} a different-case variant DOES exist in the queue: '{candidate}/' — re-run with that exact spelling if it is what you meant.");
            }
        }

        // A queue from a NEWER build must never be opened for write by this binary. Refuse before
        // any mutation or migration.
        if (preview.SchemaAheadOfBuild)
        {
            output.WriteLine($"{tag} DB schema v{preview.SchemaVersion} is newer than this build understands (v{8}); refusing. Nothing was changed.");
            return ExitPreconditionFailed;
        }

        // A release needs an active policy whose prefix is an exact-case match for the requested
        // one. A legacy row quarantined by its own exact string is releasable without a policy;
        // rows behind a case-collapsed policy prefix are not.
        if (!isQuarantine && !preview.ActivePolicies.Any(policy => string.Equals(policy.Prefix, prefix, StringComparison.Ordinal)))
        {
            // Without an exact-named policy, release proceeds only when every matched row is an
            // exact-case match. Example: MatchRows 3 and ExactMatchRows 3 continue; ExactMatchRows
            // 2, or MatchRows 0, refuses with exit 4.
            if (preview.MatchRows == 0 || preview.ExactMatchRows != preview.MatchRows)
            {
                output.WriteLine($"{tag} refused: no active quarantine policy exactly named '{prefix}/' exists and the quarantined rows are not an exact-case legacy match. Nothing was changed.");
                return ExitPreconditionFailed;
            }
        }

        // Freezing while an overlapping policy remains active would leave quarantine state
        // inconsistent; require that conflicting policy to be released first.
        if (isQuarantine)
        {
            // Takes the first active policy that PrefixesIntersect reports as overlapping the
            // requested prefix, and refuses on it.
            var conflictingPolicy = preview.ActivePolicies.FirstOrDefault(
                p => DurableUploadQueueStore.PrefixesIntersect(p.Prefix, prefix));
            if (conflictingPolicy is not null)
            {
                output.WriteLine($"{tag} refused: an active quarantine policy '{conflictingPolicy.Prefix}/' overlaps '{prefix}/' — release it first. Nothing was changed.");
                return ExitPreconditionFailed;
            }
        }

        // The dry-run ends here after every refusal check, so its exit code predicts the mutating
        // run's. The count comparison happens only when --expect-count was given.
        if (parsed.DryRun)
        {
            if (parsed.ExpectCount is { } expected && expected != preview.MatchRows)
            {
                output.WriteLine($"{tag} dry-run: expected {expected} row(s) but the prefix matches {preview.MatchRows}. A mutating run would refuse and change nothing.");
                return ExitPreconditionFailed;
            }
            output.WriteLine($"{tag} dry-run: read-only, nothing was changed.");
            // A dry-run that matches nothing is still a precondition failure: applying this input
            // would change nothing.
            return preview.MatchRows == 0 ? ExitPreconditionFailed : ExitOk;
        }

        // The non-null assertion holds because a mutating run without --expect-count already
        // returned ExitUsage above.
        if (parsed.ExpectCount!.Value != preview.MatchRows)
        {
            output.WriteLine($"{tag} expected {parsed.ExpectCount.Value} row(s) but the exact case-sensitive prefix matches {preview.MatchRows}.");
            output.WriteLine($"{tag} Nothing was changed: the DB was not opened for write and the schema was not migrated.");
            return ExitPreconditionFailed;
        }

        // Only a printed warning: nothing in this method checks whether other processes hold the
        // DB.
        output.WriteLine($"{tag} PRECONDITION: the folder's sync agent and launcher must be STOPPED while this runs (this tool cannot verify that).");

        // The try covers store construction and the apply call; only InvalidOperationException is
        // caught, and anything else propagates out of RunAsync.
        try
        {
        // The store is disposed when the try block ends, on success and on every refusal return.
        using var store = new DurableUploadQueueStore(dbPath);
        // The store checks the expectation again when applying: another agent may have changed
        // the queue between the preview above and this mutation.
        var outcome = isQuarantine
            ? store.QuarantineByPrefix(prefix, parsed.Reason ?? "operator-quarantine", parsed.ExpectCount!.Value)
            : store.ReleaseByPrefix(prefix, parsed.ExpectCount!.Value);

        // A null Refusal means the store's own recount differed from the expected count; the
        // ActualCount it returns is printed for the operator.
        if (!outcome.Applied)
        {
            if (outcome.Refusal is not null)
            {
                output.WriteLine($"{tag} refused: {outcome.Refusal}. Nothing was changed.");
            }
            else
            {
                output.WriteLine($"{tag} the queue changed between preview and apply: expected {parsed.ExpectCount.Value}, found {outcome.ActualCount}.");
                output.WriteLine($"{tag} No rows were changed (the schema may have been migrated). Is an agent still running against this DB?");
            }
            return ExitPreconditionFailed;
        }

        if (isQuarantine)
        {
            // Reports the store's counts, not the preview's; the reason defaults to
            // "operator-quarantine", the same value passed to QuarantineByPrefix.
            output.WriteLine($"[queue-quarantine] Frozen {outcome.Affected} pending row(s) ({outcome.AffectedBytes} bytes) at or under '{prefix}/' (reason: {parsed.Reason ?? "operator-quarantine"}).");
            output.WriteLine("[queue-quarantine] A durable prefix policy now freezes any FUTURE staging under this prefix (enforced by DB triggers, old binaries included) until queue-release.");
            output.WriteLine("[queue-quarantine] No rows were deleted; reverse with: queue-release.");
            Telemetry.CaptureNotice(
                $"Upload-queue quarantine froze {outcome.Affected} pending row(s) under '{prefix}/' ({parsed.Reason ?? "operator-quarantine"}).",
                "upload-queue-recovery",
                "upload-queue-quarantine",
                prefix);
        }
        else
        {
            output.WriteLine($"[queue-release] Released {outcome.Affected} quarantined row(s) ({outcome.AffectedBytes} bytes) at or under '{prefix}/' back to pending; the prefix policy was removed.");
            Telemetry.CaptureNotice(
                $"Upload-queue release thawed {outcome.Affected} quarantined row(s) under '{prefix}/' back to pending.",
                "upload-queue-recovery",
                "upload-queue-release",
                prefix);
        }
        // Reached only after a successful apply and its telemetry notice.
        return ExitOk;
        }
        catch (InvalidOperationException queueFault)
        {
            // A durable-queue fault must not surface as a crash; report it as a precondition
            // failure we can act on.
            output.WriteLine($"{tag} {queueFault.Message}");
            return ExitPreconditionFailed;
        }
    }

    /// <summary>
    /// Uses ParseOptions for positionals only; --expect-count, --dry-run and --reason are parsed
    /// but ignored here, and an invalid count is not checked.
    /// </summary>
    private static async Task<int> RunVerifyRemoteAsync(string[] args, TextWriter output, Func<string> readAccessToken)
    {
        var parsed = ParseOptions(args);
        if (parsed.Positional.Count < 3 || parsed.UnknownOption is not null)
        {
            output.WriteLine("[queue-verify] Usage: VellaTor.Agent queue-verify-remote <queueDb|syncRoot> <serverUrl> <folderId> [relativePrefix]");
            output.WriteLine("[queue-verify] Env: VELLATOR_ACCESS_TOKEN (folder-scoped bearer token; never printed)");
            return ExitUsage;
        }

        var dbPath = UploadQueueRecovery.ResolveQueueDbPath(parsed.Positional[0]);
        if (dbPath is null)
        {
            output.WriteLine($"[queue-verify] No upload-queue DB found at or under '{parsed.Positional[0]}'. Nothing was created.");
            return ExitUsage;
        }

        // The token is read only after the DB resolves, and an empty or whitespace-only value
        // returns ExitUsage before any network call.
        var accessToken = readAccessToken();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            output.WriteLine("[queue-verify] VELLATOR_ACCESS_TOKEN is not set — a folder-scoped token is required to read the relay manifest.");
            return ExitUsage;
        }

        var serverUrl = RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(parsed.Positional[1]);
        // The folder id is trimmed before it is used for key setup and the header, while the
        // optional prefix is passed to ReadMarkedUploadedRows as typed.
        var folderId = parsed.Positional[2].Trim();
        var prefix = parsed.Positional.Count >= 4 ? parsed.Positional[3] : null;

        var markedRows = UploadQueueRecovery.ReadMarkedUploadedRows(dbPath, prefix);
        output.WriteLine($"[queue-verify] db={dbPath}");
        // With no marked rows in scope the command returns ExitOk without creating an HTTP client
        // or contacting the relay.
        if (markedRows.Count == 0)
        {
            output.WriteLine("[queue-verify] No client-marked-uploaded rows in scope — nothing to verify.");
            return ExitOk;
        }

        // The keyed content identity is configured from the folder's syncRoot. Accept either the
        // DB file itself (resolved up) or the syncRoot directly.
        var syncRootForKeys = Directory.Exists(parsed.Positional[0])
            ? parsed.Positional[0]
            : KeyedContentIdentity.SyncRootForServiceFile(dbPath) ?? string.Empty;
        // When Positional[0] is a directory it is used directly; otherwise the root is derived
        // from the DB path, with an empty string if that yields null. Configure runs before the
        // manifest is fetched and mapped through KeyedContentIdentity.FromRelay.
        KeyedContentIdentity.Configure(syncRootForKeys, folderId);

        // When the 120-second timeout expires, HttpClient throws TaskCanceledException, which the
        // filter below turns into ExitRemoteError.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        httpClient.DefaultRequestHeaders.Add(FolderIdHeaderName, folderId);

        IReadOnlyList<(UploadQueueRecovery.UploadedQueueRow, UploadQueueRecovery.RemoteUploadStatus)> classifications;
        try
        {
            // Fetching and classifying share one try, so a fault in either that matches the filter
            // ends in ExitRemoteError; other exception types propagate.
            var manifest = await FetchManifestAsync(httpClient, serverUrl);
            classifications = UploadQueueRecovery.ClassifyAgainstServer(markedRows, manifest);
        }
        catch (Exception readFault) when (readFault is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException)
        {
            output.WriteLine($"[queue-verify] Could not read the relay manifest: {readFault.Message}");
            return ExitRemoteError;
        }

        output.WriteLine(UploadQueueRecovery.FormatVerifyReport(classifications, 50));
        // Any status other than Confirmed counts. Example: 10 marked rows with 8 confirmed gives
        // unconfirmed 2, a telemetry notice, and ExitDiscrepancies.
        var unconfirmed = classifications.Count(r => r.Item2 != UploadQueueRecovery.RemoteUploadStatus.Confirmed);
        if (unconfirmed > 0)
        {
            Telemetry.CaptureNotice(
                $"Upload-queue relay verification: {unconfirmed} of {classifications.Count} client-marked uploads are NOT " +
                $"confirmed by the relay manifest for folder {folderId}.",
                "upload-queue-recovery",
                "upload-queue-verify-unconfirmed",
                folderId);
            return ExitDiscrepancies;
        }
        return ExitOk;
    }

    private static async Task<List<UploadQueueRecovery.RemoteFileRecord>> FetchManifestAsync(HttpClient httpClient, string serverUrl)
    {
        // The URL is built by appending "/files" to the resolved base URL.
        using var response = await httpClient.GetAsync(serverUrl + "/files");
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status becomes an HttpRequestException carrying that status code, so
            // the caller reports it as a relay read failure.
            throw new HttpRequestException($"relay /files returned HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }

        await using var stream = await response.Content.ReadAsStreamAsync();
        // Property names are matched case-insensitively, so "relativePath" and "RelativePath" both
        // bind.
        var records = await JsonSerializer.DeserializeAsync<List<ManifestRecordDto>>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (records is null)
        {
            // A JSON "null" body is turned into JsonException so that the caller's filter handles
            // it like malformed JSON.
            throw new JsonException("relay /files response deserialized to null");
        }

        // A single null element rejects the whole manifest; a telemetry notice is sent before
        // throwing, and no partial list is returned.
        if (records.Any(record => record is null))
        {
            Telemetry.CaptureNotice(
                "Upload-queue relay verification received a manifest with a null entry.",
                "upload-queue-recovery",
                "upload-queue-verify-invalid-manifest");
            throw new JsonException("relay /files response contains a null entry");
        }

        // A null path or a null FromRelay result becomes an empty string, so each record has
        // non-null strings for classification.
        return records
            .Select(r => new UploadQueueRecovery.RemoteFileRecord(
                r.RelativePath ?? string.Empty,
                KeyedContentIdentity.FromRelay(r.ContentHash) ?? string.Empty,
                r.IsDeleted,
                r.Version))
            .ToList();
    }

    /// <summary>
    /// Bound by System.Text.Json through its constructor; a JSON field that is absent takes the
    /// default value: null, 0 or false.
    /// </summary>
    private sealed record ManifestRecordDto(string RelativePath, string ContentHash, int Version, bool IsDeleted);
}
