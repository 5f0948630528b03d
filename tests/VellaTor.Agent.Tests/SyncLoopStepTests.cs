/*
 * Three sync-loop tests against a real server. The first checks that an empty directory made in
 * one copy appears in another. The second checks that a full-scan request file makes the agent
 * re-read a change its watcher could not see. The third checks that a queued upload reusing an
 * operation id already spent on another file is retried under a new id. The tests work directly on
 * the agent's state under .vellator (the request file, the objects store and the SQLite upload
 * queue), and they borrow their environment and server checks from SyncRoundTripTests.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace VellaTor.Agent.Tests;

/// <summary>
/// Steps of the sync loop against the real server: an empty folder's directory marker, the
/// launcher's re-sync request, and an upload whose operation id the relay holds for another file.
/// </summary>
public class SyncLoopStepTests
{
    /// <summary>
    /// Same settings as the round-trip tests. The ledger root is passed per test, so both agents of
    /// a test can share one.
    /// </summary>
    private static Dictionary<string, string> Env(string ledgerRoot) => SyncRoundTripTests.Env(ledgerRoot);

    /// <summary>
    /// libc's link creates a hard link and returns 0 on success, so this test needs a platform that
    /// provides libc.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldPath, string newPath);

    [Fact]
    public async Task An_empty_folder_made_on_one_device_appears_on_the_other()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        using var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot));
        // The directory is created only after the first agent has logged its first loop.
        await agentA.WaitUntilAsync(() => Task.FromResult(agentA.Output.Contains("[sync] Syncing ")), "the first loop");

        Directory.CreateDirectory(Path.Combine(first, "empty", "inner"));

        await agentB.WaitUntilAsync(() => Task.FromResult(Directory.Exists(Path.Combine(second, "empty", "inner"))), "the folder in the second copy");
        // The server holds an empty directory as a .vellator.dir marker file inside it.
        Assert.True(await SyncRoundTripTests.ServerHoldsAsync(server, "empty/inner/.vellator.dir"));
    }

    [Fact]
    public async Task The_launchers_resync_request_runs_a_full_pass()
    {
        await using var server = await RunningServer.StartAsync();
        var folder = AgentProcess.TempDir();
        var path = Path.Combine(folder, "same.txt");
        File.WriteAllText(path, "version-one");
        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], Env(AgentProcess.TempDir()));
        await agent.WaitUntilAsync(() => SyncRoundTripTests.ServerHoldsAsync(server, "same.txt"), "same.txt on the server");

        // Rewritten through a hard link outside the folder (the watcher sees nothing) with the
        // same size and write time, so only a full pass finds it.
        var outside = Path.Combine(AgentProcess.TempDir(), "same.txt");
        // Both names now point to the same file, so writing through outside changes same.txt
        // without any event inside the watched folder.
        Assert.Equal(0, link(path, outside));
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(outside, "version-TWO");
        // "version-one" and "version-TWO" are both 11 characters. With the write time restored,
        // the size and time look unchanged.
        File.SetLastWriteTimeUtc(outside, written);
        await Task.Delay(3000);
        // After three seconds the server must still hold version 1, which shows that the change
        // went unnoticed.
        Assert.True(await SyncRoundTripTests.ServerHoldsAsync(server, "same.txt", version: 1));

        // The timestamp inside is incidental; the test relies only on the file being present.
        File.WriteAllText(Path.Combine(folder, ".vellator", "fullscan.request"), DateTimeOffset.UtcNow.ToString("O"));

        await agent.WaitUntilAsync(() => SyncRoundTripTests.ServerHoldsAsync(server, "same.txt", version: 2), "the full pass's upload");
        // The request file is gone once the full pass has uploaded version 2.
        Assert.False(File.Exists(Path.Combine(folder, ".vellator", "fullscan.request")));
    }

    [Fact]
    public async Task An_upload_the_relay_refuses_as_operation_conflict_goes_again_under_a_new_operation_id()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var folder = AgentProcess.TempDir();
        File.WriteAllText(Path.Combine(folder, "first.txt"), "first file");
        // The first agent is disposed once first.txt is on the server, so the queue is edited
        // while no agent runs.
        using (var first = new RunningAgent(["sync", folder, server.Url, "1", ""], Env(ledgerRoot)))
            await first.WaitUntilAsync(() => SyncRoundTripTests.ServerHoldsAsync(server, "first.txt"), "first.txt on the server");

        // While the agent is stopped, second.txt is queued under first.txt's spent operation id.
        var bytes = "second file"u8.ToArray();
        File.WriteAllBytes(Path.Combine(folder, "second.txt"), bytes);
        // The object is stored under objects/<first two hex chars>/<next two>/<hash>.txt; a hash
        // beginning "AB12" lands in objects/AB/12. ToHexString yields uppercase.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var objectPath = Path.Combine(folder, ".vellator", "objects", hash[..2], hash[2..4], hash + ".txt");
        Directory.CreateDirectory(Path.GetDirectoryName(objectPath)!);
        File.WriteAllBytes(objectPath, bytes);
        // With pooling off, disposing closes the database file, so no pooled handle stays open
        // when the next agent starts.
        using (var queue = new SqliteConnection($"Data Source={Path.Combine(folder, ".vellator", "queue", "upload-queue.db")};Pooling=False"))
        {
            queue.Open();
            using var command = queue.CreateCommand();
            // The new row copies first.txt's operation_id. The single-row assert shows that
            // first.txt's row is still in upload_queue after its upload.
            command.CommandText = "INSERT INTO upload_queue (relative_path, content_hash, size_bytes, object_path, updated_at_utc, operation_id) " +
                                  "SELECT 'second.txt', $hash, $size, $object, $now, operation_id FROM upload_queue WHERE relative_path = 'first.txt'";
            command.Parameters.AddWithValue("$hash", hash);
            command.Parameters.AddWithValue("$size", bytes.Length);
            command.Parameters.AddWithValue("$object", objectPath);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            Assert.Equal(1, command.ExecuteNonQuery());
        }

        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], Env(ledgerRoot));
        await agent.WaitUntilAsync(() => SyncRoundTripTests.ServerHoldsAsync(server, "second.txt"), "second.txt on the server");
        // The log line shows that the relay refused the reused id and the agent retried under a
        // new one.
        Assert.Contains("(operation_conflict); retrying under a new operation id", agent.Output);
    }
}
