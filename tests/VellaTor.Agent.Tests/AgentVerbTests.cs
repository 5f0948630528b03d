/*
 * Runs the agent's verbs through AgentProcess.Run with arguments and environment variables, then
 * checks exit codes, stdout and stderr lines and the files left behind. Bootstrap wraps the
 * launcher-startup form of init-upload-budget with a retry, and the identity, repair and inventory
 * tests build on a ledger it created. Every test works in its own fresh temporary folders, so no
 * state passes between tests.
 */
namespace VellaTor.Agent.Tests;

public class AgentVerbTests
{
    /// <summary>
    /// The stdout line that marks a completed bootstrap; the failure tests also check that it is
    /// absent.
    /// </summary>
    private const string BootstrapToken = "VELLATOR_UPLOAD_BUDGET_BOOTSTRAP_V1_OK";

    /// <summary>The first bootstrap counts every dotnet process on the machine; a build or test
    /// host that is exiting while it is read counts as a possible agent (exit 76), so the
    /// launcher-style call is retried a few times, as the launcher's retry window does.</summary>
    private static AgentProcess.Result Bootstrap(string ledgerRoot)
    {
        // The first-setup variable is set only here; the plain Run calls below reach an existing
        // ledger without it.
        var env = new Dictionary<string, string>
        {
            ["VELLATOR_UPLOAD_LEDGER_DIR"] = ledgerRoot,
            ["VELLATOR_BOOTSTRAP_FIRST_SETUP"] = "1",
        };
        // The loop runs at least once, so the null placeholder is always replaced.
        AgentProcess.Result result = null!;
        // Up to 15 attempts one second apart, about 15 seconds in all; after a last 76 that result
        // is returned and the caller's exit-code assert fails.
        for (var attempt = 0; attempt < 15; attempt++)
        {
            result = AgentProcess.Run(["init-upload-budget", "--launcher-startup"], env);
            if (result.ExitCode != 76) break;
            // Every 76 must name the counted process on stderr, so a different failure with the
            // same code is not retried silently.
            Assert.Contains("first counted process: ", result.Stderr);
            Thread.Sleep(1000);
        }
        return result;
    }

    [Fact]
    public void InitUploadBudget_prints_the_token_and_writes_one_ledger_identity()
    {
        var ledgerRoot = AgentProcess.TempDir();

        var first = Bootstrap(ledgerRoot);

        Assert.Equal(0, first.ExitCode);
        Assert.Contains(BootstrapToken, first.StdoutLines);
        // The identity inside the ledger folder and the lock file beside it must hold the same
        // text.
        var marker = File.ReadAllText(Path.Combine(ledgerRoot, "upload-ledger", "ledger.id"));
        Assert.Equal(marker, File.ReadAllText(Path.Combine(ledgerRoot, "upload-ledger.identity.lock")));
        // A ledger already in place is confirmed again without a new identity.
        var second = AgentProcess.Run(["init-upload-budget", "--launcher-startup"],
            new Dictionary<string, string> { ["VELLATOR_UPLOAD_LEDGER_DIR"] = ledgerRoot });
        Assert.Equal(0, second.ExitCode);
        Assert.Contains(BootstrapToken, second.StdoutLines);
        Assert.Equal(marker, File.ReadAllText(Path.Combine(ledgerRoot, "upload-ledger", "ledger.id")));
    }

    [Fact]
    public void InitUploadBudget_repairs_a_torn_identity_and_says_so()
    {
        var ledgerRoot = AgentProcess.TempDir();
        Assert.Equal(0, Bootstrap(ledgerRoot).ExitCode);
        // Overwrites the identity so it no longer matches the lock file beside it.
        File.WriteAllText(Path.Combine(ledgerRoot, "upload-ledger", "ledger.id"), "torn");

        // A second first-setup bootstrap must notice the mismatch, report the repair and still
        // print the token.
        var repaired = Bootstrap(ledgerRoot);

        Assert.Equal(0, repaired.ExitCode);
        Assert.Contains("VELLATOR_UPLOAD_BUDGET_REPAIRED", repaired.StdoutLines);
        Assert.Contains(BootstrapToken, repaired.StdoutLines);
    }

    [Fact]
    public void InitUploadBudget_names_an_unwritable_ledger_for_the_launcher()
    {
        // A regular file stands where a folder would be needed, so the ledger path below it cannot
        // be created.
        var blocker = Path.Combine(AgentProcess.TempDir(), "a-file");
        File.WriteAllText(blocker, "not a folder");

        var result = AgentProcess.Run(["init-upload-budget", "--launcher-startup"],
            new Dictionary<string, string> { ["VELLATOR_UPLOAD_LEDGER_DIR"] = Path.Combine(blocker, "ledger") });

        Assert.Equal(79, result.ExitCode);
        // The stderr line names the upload-ledger folder under the configured path, not the
        // configured path itself.
        Assert.StartsWith($"[UNWRITABLE] {Path.Combine(blocker, "ledger", "upload-ledger")}: ", result.Stderr);
        Assert.DoesNotContain(BootstrapToken, result.Stdout);
    }

    [Fact]
    public void InitUploadBudget_refuses_an_unknown_switch()
    {
        // An unknown switch is a usage error, exit 2, with no token printed.
        var result = AgentProcess.Run(["init-upload-budget", "--force"]);

        Assert.Equal(2, result.ExitCode);
        Assert.DoesNotContain(BootstrapToken, result.Stdout);
    }

    [Fact]
    public void CheckRoot_answers_safe_for_a_plain_folder()
    {
        var root = AgentProcess.TempDir();

        // The operation token is a fresh GUID in N format, 32 hex digits without hyphens.
        var result = AgentProcess.Run(["--check-root", root, Guid.NewGuid().ToString("N")]);

        Assert.Equal(0, result.ExitCode);
        // Exactly one stdout line, compared as a whole.
        Assert.Equal(["[sync][ROOT-BINDING] result=safe"], result.StdoutLines);
    }

    [Fact]
    public void CheckRoot_refuses_a_folder_reached_through_a_link()
    {
        var target = AgentProcess.TempDir();
        var link = Path.Combine(AgentProcess.TempDir(), "link");
        Directory.CreateSymbolicLink(link, target);

        // The path runs through the link to a folder under it that the test never creates.
        var result = AgentProcess.Run(["--check-root", Path.Combine(link, "folder"), Guid.NewGuid().ToString("N")]);

        Assert.Equal(1, result.ExitCode);
        Assert.Equal(["[sync][ROOT-BINDING] result=refused"], result.StdoutLines);
    }

    [Fact]
    public void CheckRoot_without_an_operation_token_is_a_usage_error()
    {
        // Without the token argument the verb exits 2 and writes nothing to stdout.
        var result = AgentProcess.Run(["--check-root", AgentProcess.TempDir()]);

        Assert.Equal(2, result.ExitCode);
        Assert.Empty(result.StdoutLines);
    }

    [Fact]
    public void QueueAudit_and_quarantine_read_the_folder_queue()
    {
        var root = AgentProcess.TempDir();
        var queueDb = Path.Combine(root, ".vellator", "queue", "upload-queue.db");
        // Two rows under docs/ of 5 and 7 bytes; the store is closed by its using block before any
        // agent run.
        using (var queue = new DurableUploadQueueStore(queueDb))
        {
            queue.Upsert("docs/a.txt", "hash-a", 5, Path.Combine(root, "objects", "a"));
            queue.Upsert("docs/b.txt", "hash-b", 7, Path.Combine(root, "objects", "b"));
        }

        var audit = AgentProcess.Run(["queue-audit", root]);
        // Expecting 1 while 2 rows match docs is refused with exit 4; the next call, with the
        // matching count of 2 and a reason, goes through.
        var refused = AgentProcess.Run(["queue-quarantine", root, "docs", "--expect-count", "1"]);
        var quarantined = AgentProcess.Run(["queue-quarantine", root, "docs", "--expect-count", "2", "--reason", "test"]);
        var after = AgentProcess.Run(["queue-audit", root]);

        Assert.Equal(0, audit.ExitCode);
        Assert.Contains("[queue-audit] pending (drainable) rows=2 bytes=12", audit.StdoutLines);
        Assert.Equal(4, refused.ExitCode);
        Assert.Equal(0, quarantined.ExitCode);
        // The same 2 rows and 5 + 7 = 12 bytes now show as quarantined.
        Assert.Contains("[queue-audit] quarantined (frozen, non-drainable) rows=2 bytes=12", after.StdoutLines);
    }

    [Fact]
    public void InventoryUploadBudget_lists_the_bootstrapped_ledger()
    {
        var ledgerRoot = AgentProcess.TempDir();
        Assert.Equal(0, Bootstrap(ledgerRoot).ExitCode);

        var inventory = AgentProcess.Run(["inventory-upload-budget", Path.Combine(ledgerRoot, "upload-ledger")]);
        // A relative ledger path is rejected with 64 instead of being inventoried.
        var relative = AgentProcess.Run(["inventory-upload-budget", "upload-ledger"]);

        Assert.Equal(0, inventory.ExitCode);
        Assert.Contains("\"Status\":\"RawInventoryOnly\"", inventory.Stdout);
        Assert.Contains("ledger/ledger.id", inventory.Stdout);
        Assert.Equal(64, relative.ExitCode);
    }

    [Fact]
    public void Sync_refuses_a_folder_reached_through_a_link_before_touching_it()
    {
        var target = AgentProcess.TempDir();
        var link = Path.Combine(AgentProcess.TempDir(), "link");
        Directory.CreateSymbolicLink(link, target);

        // The same link setup as the check-root test, here through the sync verb.
        var result = AgentProcess.Run(["sync", Path.Combine(link, "folder"), "http://127.0.0.1:9", "5", ""]);

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("[sync][ROOT-BINDING] result=refused", result.StdoutLines);
        // Nothing was created in the target, so the refusal came before any write through the
        // link.
        Assert.False(Directory.Exists(Path.Combine(target, "folder")));
    }

    [Fact]
    public void Sync_against_an_unreachable_server_reports_it_blocked_in_the_launcher_status_line()
    {
        var folder = AgentProcess.TempDir();

        // With credentials set, what is left to fail is the server address, which the test expects
        // to be unreachable.
        var result = AgentProcess.Run(["sync", folder, "http://127.0.0.1:9", "5", ""],
            new Dictionary<string, string> { ["VELLATOR_TOKEN"] = "dev-token", ["VELLATOR_USER_ID"] = "u1", ["VELLATOR_FOLDER_ID"] = "f1" });

        Assert.Equal(1, result.ExitCode);
        // Assert.Single requires exactly one status line, whose JSON must carry the Blocked phase
        // and the ServerUnreachable cause.
        var status = Assert.Single(result.StdoutLines, line => line.StartsWith("[sync][STATUS] ", StringComparison.Ordinal));
        Assert.Contains("\"phase\":\"Blocked\"", status);
        Assert.Contains("\"cause\":\"ServerUnreachable\"", status);
        Assert.Contains(result.StdoutLines, line => line.StartsWith("[sync][BLOCKED] ", StringComparison.Ordinal));
    }
}
