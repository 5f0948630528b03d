using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Agent.Tests;

/// <summary>
/// The sync verb against the real server on loopback: two agents keep two local copies of one
/// folder (same user and folder, two devices) in step through the server.
/// </summary>
public class SyncRoundTripTests
{
    private static Dictionary<string, string> Env(string ledgerRoot) => new()
    {
        ["VELLATOR_TOKEN"] = "dev-token",
        ["VELLATOR_USER_ID"] = "u1",
        ["VELLATOR_FOLDER_ID"] = "f1",
        ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(),
        ["VELLATOR_UPLOAD_LEDGER_DIR"] = ledgerRoot,
    };

    private static async Task<JsonElement?> ServerRecordAsync(RunningServer server, string relativePath)
    {
        var files = await server.Client.GetFromJsonAsync<List<JsonElement>>("/files?userId=u1");
        return files!.Cast<JsonElement?>().FirstOrDefault(file =>
            file!.Value.GetProperty("relativePath").GetString() == relativePath);
    }

    private static async Task<bool> ServerHoldsAsync(RunningServer server, string relativePath)
        => await ServerRecordAsync(server, relativePath) is { } record && !record.GetProperty("isDeleted").GetBoolean();

    [Fact]
    public async Task Two_folders_stay_in_step_through_the_server()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        File.WriteAllText(Path.Combine(first, "before.txt"), "there before the agent");

        using var agentA = new RunningAgent(["sync", first, server.Url, "1", "*.tmp"], Env(ledgerRoot));
        // A file there at start and a file written while the agent runs reach the server; an
        // excluded one does not.
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "before.txt"), "before.txt on the server");
        File.WriteAllText(Path.Combine(first, "notes.txt"), "written while syncing");
        File.WriteAllText(Path.Combine(first, "scratch.tmp"), "excluded");
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "notes.txt"), "notes.txt on the server");

        // The second device's copy receives both, and its own new file lands in the first copy.
        using var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot));
        await agentB.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(second, "notes.txt"))), "notes.txt in the second copy");
        Assert.Equal("there before the agent", File.ReadAllText(Path.Combine(second, "before.txt")));
        File.WriteAllText(Path.Combine(second, "from-b.txt"), "from the second device");
        await agentA.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(first, "from-b.txt"))
            && File.ReadAllText(Path.Combine(first, "from-b.txt")) == "from the second device"), "from-b.txt in the first copy");
        Assert.Null(await ServerRecordAsync(server, "scratch.tmp"));
        Assert.False(File.Exists(Path.Combine(second, "scratch.tmp")));

        // A rename publishes the new name (the relay keeps the old path: automatic shared rename is
        // off); a local delete is held on this device and the server keeps the file.
        File.Move(Path.Combine(first, "notes.txt"), Path.Combine(first, "renamed.txt"));
        await agentA.WaitUntilAsync(() => ServerHoldsAsync(server, "renamed.txt"), "renamed.txt on the server");
        File.Delete(Path.Combine(first, "before.txt"));
        await agentA.WaitUntilAsync(() => Task.FromResult(agentA.Output.Contains("[sync][IMPORTANT][LOCAL-DELETE-HELD] before.txt")),
            "the held local delete");
        Assert.True(await ServerHoldsAsync(server, "before.txt"));
        await agentB.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(second, "renamed.txt"))), "renamed.txt in the second copy");
        Assert.Contains("[sync][STATUS] ", agentA.Output);
    }
}
