/*
 * Round-trip tests of the sync verb. Each test starts the real server and one or more agent
 * processes on temporary folders that share user u1 and folder f1, then waits until files reach
 * the server or another copy. What counts as published is the newest row per path in the server's
 * /files listing. Agents' output lines are checked for held deletes, conflicts, reader mode and
 * delta uploads. The cases are: upload at start and while running, with an exclude pattern;
 * renames and held local deletes; edits on both sides, resolved as a conflict copy; folder roles
 * handed over through a role file; and delta transfer of a large file.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Agent.Tests;

/// <summary>
/// The sync verb against the real server on loopback: two agents keep two local copies of one
/// folder (same user and folder, two devices) in step through the server.
/// </summary>
public class SyncRoundTripTests
{
    /// <summary>
    /// Each call gets a new app-data folder, while the caller chooses the upload ledger folder, so
    /// agents of one test can share a ledger.
    /// </summary>
    internal static Dictionary<string, string> Env(string ledgerRoot) => new()
    {
        ["VELLATOR_TOKEN"] = "dev-token",
        ["VELLATOR_USER_ID"] = "u1",
        ["VELLATOR_FOLDER_ID"] = "f1",
        ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(),
        ["VELLATOR_UPLOAD_LEDGER_DIR"] = ledgerRoot,
    };

    internal static async Task<JsonElement?> ServerRecordAsync(RunningServer server, string relativePath)
    {
        // The latest version of the path (the server keeps a row per version).
        var files = await server.Client.GetFromJsonAsync<List<JsonElement>>("/files?userId=u1");
        // Keeps the highest version of the path, so rows of versions 1 and 2 give version 2. The
        // cast to JsonElement? makes FirstOrDefault return null when no row matches, rather than a
        // default element.
        return files!.Where(file => file.GetProperty("relativePath").GetString() == relativePath)
            .OrderByDescending(file => file.GetProperty("version").GetInt32()).Cast<JsonElement?>().FirstOrDefault();
    }

    /// <summary>The file's text, or null while it is missing or being replaced.</summary>
    private static string? ReadOrNull(string path)
    {
        try
        {
            // IOException covers a file that is still missing and one locked while it is being
            // replaced, so polling simply retries.
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// True only when the newest row exists and is not marked deleted, and, if a version is given,
    /// has exactly that version.
    /// </summary>
    internal static async Task<bool> ServerHoldsAsync(RunningServer server, string relativePath, int? version = null)
        => await ServerRecordAsync(server, relativePath) is { } record && !record.GetProperty("isDeleted").GetBoolean()
           && (version is null || record.GetProperty("version").GetInt32() == version);

    [Fact]
    public async Task Two_folders_stay_in_step_through_the_server()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        File.WriteAllText(Path.Combine(first, "before.txt"), "there before the agent");

        // The last argument is "*.tmp", and it is what keeps scratch.tmp off the server, as
        // checked below.
        using var agentA = new RunningAgent(["sync", first, server.Url, "1", "*.tmp"], Env(ledgerRoot));
        // A file there at start and a file written while the agent runs reach the server; an
        // excluded one does not.
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "before.txt"), "before.txt on the server");
        File.WriteAllText(Path.Combine(first, "notes.txt"), "written while syncing");
        // scratch.tmp is written just before notes.txt is awaited, so the agent has had a chance
        // to see it before the checks that it was never published.
        File.WriteAllText(Path.Combine(first, "scratch.tmp"), "excluded");
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "notes.txt"), "notes.txt on the server");

        // The second device's copy receives both, and its own new file lands in the first copy.
        using var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot));
        await agentB.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(second, "notes.txt"))), "notes.txt in the second copy");
        // ReadOrNull compares content, not just existence, so a half-written before.txt does not
        // end the wait.
        await agentB.WaitUntilAsync(() => Task.FromResult(ReadOrNull(Path.Combine(second, "before.txt")) == "there before the agent"),
            "before.txt in the second copy");
        File.WriteAllText(Path.Combine(second, "from-b.txt"), "from the second device");
        await agentA.WaitUntilAsync(() => Task.FromResult(ReadOrNull(Path.Combine(first, "from-b.txt")) == "from the second device"),
            "from-b.txt in the first copy");
        // The exclude held on both ends: no server record for scratch.tmp and no copy of it in the
        // second folder.
        Assert.Null(await ServerRecordAsync(server, "scratch.tmp"));
        Assert.False(File.Exists(Path.Combine(second, "scratch.tmp")));

        // A rename publishes the new name (the relay keeps the old path: automatic shared rename is
        // off); a local delete is held on this device and the server keeps the file.
        File.Move(Path.Combine(first, "notes.txt"), Path.Combine(first, "renamed.txt"));
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "renamed.txt"), "renamed.txt on the server");
        // The delete is made only after renamed.txt is confirmed, so the rename and the delete are
        // seen separately.
        File.Delete(Path.Combine(first, "before.txt"));
        await agentA.WaitUntilAsync(() => Task.FromResult(agentA.Output.Contains("[sync][IMPORTANT][LOCAL-DELETE-HELD] before.txt")),
            "the held local delete");
        // Even after the held delete, the newest server row for before.txt is not marked deleted.
        Assert.True(await ServerHoldsAsync(server, "before.txt"));
        await agentB.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(second, "renamed.txt"))), "renamed.txt in the second copy");
        Assert.Contains("[sync][STATUS] ", agentA.Output);
    }

    [Fact]
    public async Task An_edit_on_both_sides_keeps_the_local_one_as_a_conflict_copy_beside_the_relay_version()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        File.WriteAllText(Path.Combine(first, "x.txt"), "base");
        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        // agentB runs only until it has x.txt, so its later edit is made while it is stopped, on
        // top of version 1.
        using (var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot)))
        {
            await agentB.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(second, "x.txt"))), "x.txt in the second copy");
            await Task.Delay(1000);
        }

        // The first device publishes its edit while the second is stopped and edits its own copy.
        File.WriteAllText(Path.Combine(first, "x.txt"), "edit on the first device");
        // The base file is version 1, so version 2 or higher means the first device's edit has
        // been published.
        await agentA.WaitUntilAsync(async () => await ServerRecordAsync(server, "x.txt") is { } record
                                                && record.GetProperty("version").GetInt32() >= 2, "the first device's edit on the server");
        File.WriteAllText(Path.Combine(second, "x.txt"), "edit on the second device");
        using var agentB2 = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot));

        // Conflict copies match x.conflict-*.txt. SingleOrDefault returns null for none and throws
        // if there are two.
        string? Copy(string folder) => Directory.GetFiles(folder, "x.conflict-*.txt").SingleOrDefault();
        // Waits for both outcomes together: the conflict copy exists and x.txt holds the relay's
        // version.
        await agentB2.WaitUntilAsync(() => Task.FromResult(Copy(second) is not null
            && ReadOrNull(Path.Combine(second, "x.txt")) == "edit on the first device"), "the conflict copy in the second copy");
        Assert.Equal("edit on the second device", File.ReadAllText(Copy(second)!));
        // The copy is a file of its own: it reaches the first device too.
        await agentA.WaitUntilAsync(() => Task.FromResult(Copy(first) is { } copy
            && ReadOrNull(copy) == "edit on the second device"), "the conflict copy in the first copy");
        // The first copy keeps the published edit; the second device's edit survives only in the
        // conflict copy.
        Assert.Equal("edit on the first device", File.ReadAllText(Path.Combine(first, "x.txt")));
        Assert.Contains("[sync][CONFLICT] Local edit of x.txt kept as x.conflict-", agentB2.Output);
    }

    [Fact]
    public async Task A_viewer_publishes_nothing_until_the_launcher_hands_over_an_editor_role_and_holds_again_when_lowered()
    {
        await using var server = await RunningServer.StartAsync();
        var folder = AgentProcess.TempDir();
        var rolePath = Path.Combine(AgentProcess.TempDir(), "f1.role");
        // The doubled braces are literal braces, so HandOver("viewer") writes
        // {"FolderId":"f1","UserId":"u1","Role":"viewer"}.
        void HandOver(string role) => File.WriteAllText(rolePath, $"{{\"FolderId\":\"f1\",\"UserId\":\"u1\",\"Role\":\"{role}\"}}");
        HandOver("viewer");
        File.WriteAllText(Path.Combine(folder, "draft.txt"), "not yet shared");
        var env = Env(AgentProcess.TempDir());
        env["VELLATOR_FOLDER_ROLE_PATH"] = rolePath;

        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], env);
        await agent.WaitUntilAsync(() => Task.FromResult(agent.Output.Contains("[sync][READER] Folder role viewer")), "reader mode");
        // Four seconds with no server record is taken as proof that the viewer published nothing.
        await Task.Delay(4000);
        Assert.Null(await ServerRecordAsync(server, "draft.txt"));

        // The role file is rewritten while the agent runs; the same agent then publishes draft.txt
        // without a restart.
        HandOver("editor");
        await agent.WaitUntilAsync(() => ServerHoldsAsync(server, "draft.txt"), "draft.txt on the server");
        Assert.Contains("[sync][READER] Folder role arrived: local changes are published.", agent.Output);

        // Lowered again while running, the next file is held without a restart.
        HandOver("viewer");
        await agent.WaitUntilAsync(() => Task.FromResult(agent.Output.Contains("[sync][READER] Folder role viewer: local changes are held")), "the viewer role taken up");
        File.WriteAllText(Path.Combine(folder, "after.txt"), "held as a reader again");
        await Task.Delay(4000);
        Assert.Null(await ServerRecordAsync(server, "after.txt"));
    }

    [Fact]
    public async Task A_member_role_from_the_relay_publishes_as_an_editor()
    {
        await using var server = await RunningServer.StartAsync();
        var folder = AgentProcess.TempDir();
        var rolePath = Path.Combine(AgentProcess.TempDir(), "f1.role");
        // The role is "member", and the test expects it to publish just as "editor" does.
        File.WriteAllText(rolePath, "{\"FolderId\":\"f1\",\"UserId\":\"u1\",\"Role\":\"member\"}");
        File.WriteAllText(Path.Combine(folder, "from-editor.txt"), "an editor's file");
        var env = Env(AgentProcess.TempDir());
        env["VELLATOR_FOLDER_ROLE_PATH"] = rolePath;

        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], env);
        await agent.WaitUntilAsync(() => ServerHoldsAsync(server, "from-editor.txt"), "from-editor.txt on the server");
    }

    [Fact]
    public async Task An_edit_of_a_large_file_travels_as_a_delta_and_rebuilds_the_same_bytes()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        // Seed 11 makes the 300,000 bytes the same on every run.
        var bytes = new byte[300_000];
        new Random(11).NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(first, "big.bin"), bytes);
        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        using var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot));
        bool SecondHolds(byte[] expected)
        {
            try { return File.ReadAllBytes(Path.Combine(second, "big.bin")).AsSpan().SequenceEqual(expected); }
            catch (IOException) { return false; }
        }
        await agentB.WaitUntilAsync(() => Task.FromResult(SecondHolds(bytes)), "big.bin in the second copy");

        // XOR with 0xFF flips all eight bits of a single byte, so the content changes in one place
        // while the size stays 300,000.
        bytes[1000] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(first, "big.bin"), bytes);

        await agentB.WaitUntilAsync(() => Task.FromResult(SecondHolds(bytes)), "the edited big.bin in the second copy");
        // The output must show that the edit went up as a delta, not that it merely arrived.
        Assert.Contains("[sync][DELTA][UPLOAD] Uploaded delta for big.bin", agentA.Output);
    }
}
