using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.Tests;

/// <summary>
/// The sync verb against the real server when the server's state moves under it: a device
/// session the server expired, a file the relay deleted while this device edited it, and a
/// payload the relay dropped once every device it counted had it.
/// </summary>
public class SyncRecoveryTests
{
    private static Dictionary<string, string> Env(string ledgerRoot) => SyncRoundTripTests.Env(ledgerRoot);

    private static Task<bool> ServerHoldsAsync(RunningServer server, string relativePath, int? version = null)
        => SyncRoundTripTests.ServerHoldsAsync(server, relativePath, version);

    /// <summary>Runs SQL on the server's database (what an expiry or a deletion leaves there).</summary>
    private static void OnServerDb(RunningServer server, string sql, params (string Name, string Value)[] values)
    {
        using var db = new SqliteConnection($"Data Source={Path.Combine(server.StorageRoot, "meta.db")};Pooling=False");
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task A_session_the_server_expired_is_refreshed_and_sync_carries_on()
    {
        await using var server = await RunningServer.StartAsync();
        var folder = AgentProcess.TempDir();
        File.WriteAllText(Path.Combine(folder, "first.txt"), "before the expiry");
        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], Env(AgentProcess.TempDir()));
        await agent.WaitUntilAsync(() => ServerHoldsAsync(server, "first.txt"), "first.txt on the server");
        var deviceId = File.ReadAllText(Path.Combine(folder, ".vellator", "state", "device-id")).Trim();

        // The server ends the access token long before the expiry the agent holds for it.
        OnServerDb(server,
            "UPDATE auth_access_tokens SET expires_at_utc = $past WHERE device_id = $device;" +
            "UPDATE auth_sessions SET access_expires_at_utc = $past WHERE device_id = $device;",
            ("$past", "2020-01-01T00:00:00.0000000+00:00"), ("$device", deviceId));
        File.WriteAllText(Path.Combine(folder, "second.txt"), "after the expiry");

        await agent.WaitUntilAsync(() => ServerHoldsAsync(server, "second.txt"), "second.txt on the server");
        Assert.Contains("[sync][AUTH] Refreshed or adopted the current device session.", agent.Output);
    }

    [Fact]
    public async Task A_keep_request_as_the_preserved_local_dialog_writes_it_restores_the_copy_the_relay_deleted()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var folder = AgentProcess.TempDir();
        var serviceRoot = Path.Combine(folder, ".vellator");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "shared");
        using (var first = new RunningAgent(["sync", folder, server.Url, "1", ""], Env(ledgerRoot)))
            // Stopped only once its cycle after the upload reports in sync, so its own state holds v1.
            await first.WaitUntilAsync(() => Task.FromResult(first.Output.Split("[sync][IMPORTANT][UPLOAD]") is [_, .., var after]
                && after.Contains("\"phase\":\"InSync\"")), "notes.txt uploaded and the folder in sync");

        // While the agent is stopped the file is edited here and deleted on the relay (v2, a
        // tombstone with its change event: no server route deletes while automatic shared removal
        // is off).
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "edited while the relay deleted it");
        OnServerDb(server,
            "INSERT INTO file_records (id, relative_path, original_file_name, stored_file_name, size, content_hash, version, uploaded_at_utc, is_deleted, folder_id, transfer_type) " +
            "SELECT $id, relative_path, original_file_name, stored_file_name, size, content_hash, 2, $now, 1, folder_id, 'full' FROM file_records WHERE relative_path = $path AND version = 1;" +
            "INSERT INTO change_events (record_id, relative_path, version, operation, is_deleted, content_hash, size_bytes, created_at_utc, folder_id) " +
            "SELECT $id, relative_path, 2, 'delete', 1, content_hash, size, $now, folder_id FROM file_records WHERE relative_path = $path AND version = 1;",
            ("$id", "tombstone-1"), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$path", "notes.txt"));

        using var agent = new RunningAgent(["sync", folder, server.Url, "1", ""], Env(ledgerRoot));
        await agent.WaitUntilAsync(() => Task.FromResult(PreservedLocalListing.TryRead(serviceRoot)?.Entries
            .Any(entry => entry.RelativePath == "notes.txt") == true), "the kept copy in the preserved-local listing");
        Assert.True(PreservedLocalRequestQueue.TryWriteRequest(serviceRoot, new PreservedLocalRequest("request-1", "notes.txt", "keep")));
        PreservedLocalResult? result = null;
        await agent.WaitUntilAsync(() => Task.FromResult((result ??= PreservedLocalRequestQueue.TryTakeResult(serviceRoot, "request-1")) is not null),
            "the agent's result");

        Assert.Equal("Resolved", result!.Outcome);
        await agent.WaitUntilAsync(() => ServerHoldsAsync(server, "notes.txt", version: 3), "the kept copy back on the relay as v3");
        Assert.Equal("edited while the relay deleted it", File.ReadAllText(Path.Combine(folder, "notes.txt")));
        await agent.WaitUntilAsync(() => Task.FromResult(PreservedLocalListing.TryRead(serviceRoot)?.TotalCount == 0), "an empty listing");
    }

    [Fact]
    public async Task A_device_that_comes_after_the_others_acknowledged_gets_the_file_a_donor_uploads_again()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var (first, second, late) = (AgentProcess.TempDir(), AgentProcess.TempDir(), AgentProcess.TempDir());
        File.WriteAllText(Path.Combine(first, "a.txt"), "from the first device");
        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "a.txt"), "a.txt on the server");
        // The second device's acknowledgement is the last the relay waits for: it drops the payload.
        using (var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot)))
            await agentB.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(second, "a.txt"))
                && !Directory.EnumerateFiles(Path.Combine(server.StorageRoot, "staged")).Any()), "a.txt acknowledged and its payload dropped");

        using var agentC = new RunningAgent(["sync", late, server.Url, "1", ""], Env(ledgerRoot));
        await agentC.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(late, "a.txt"))), "a.txt in the late device's copy");
        Assert.Equal("from the first device", File.ReadAllText(Path.Combine(late, "a.txt")));
        Assert.Contains("Relay confirmed 1 donor restage upload(s) for folder f1 (reported=1).", agentA.Output);
    }
}
