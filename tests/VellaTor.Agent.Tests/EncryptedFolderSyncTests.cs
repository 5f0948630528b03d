/*
 * Starts a real server with RunningServer and long-running sync agents with RunningAgent, then
 * waits on each agent's output or on the synced folders until a named condition holds. Env builds
 * each agent's environment; a key reaches an agent either written into its folder by
 * FolderKeyHandoff.Write or, through HandedOverKey, as a separate file named by the handoff
 * variable. Agents in one test share an upload ledger folder but each gets its own app-data
 * folder.
 */
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Agent.Tests;

/// <summary>
/// An end-to-end folder through the sync verb and the real server: agents holding the folder key
/// seal what they upload and open what they download, so the server's blob files never hold the
/// plain text; a body that does not open under an agent's key never becomes its file.
/// </summary>
public class EncryptedFolderSyncTests
{
    /// <summary>
    /// Each call makes a fresh app-data folder while the ledger folder is passed in; a key path,
    /// when given, goes into the handoff variable rather than into the folder.
    /// </summary>
    private static Dictionary<string, string> Env(string ledgerRoot, string? keyPath = null)
    {
        var env = new Dictionary<string, string>
        {
            ["VELLATOR_TOKEN"] = "dev-token",
            ["VELLATOR_USER_ID"] = "u1",
            ["VELLATOR_FOLDER_ID"] = "f-e2e",
            ["VELLATOR_APPDATA_DIR"] = AgentProcess.TempDir(),
            ["VELLATOR_UPLOAD_LEDGER_DIR"] = ledgerRoot,
        };
        if (keyPath is not null)
            env[FolderKeyHandoff.ConfiguredPathVariable] = keyPath;
        return env;
    }

    /// <summary>
    /// A file that is missing or cannot be read yet reads as null, so a wait predicate simply polls
    /// again; FileNotFoundException and DirectoryNotFoundException are IOExceptions too.
    /// </summary>
    private static string? ReadOrNull(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>A key file in the launcher's handoff form (VELLATOR_FOLDER_KEY_PATH).</summary>
    private static string HandedOverKey(FolderKey key)
    {
        // The key file lies outside any synced folder, so the agent can reach the key only through
        // the variable.
        var path = Path.Combine(AgentProcess.TempDir(), "f-e2e.key");
        FolderKeyHandoff.WriteToPath(path, key);
        return path;
    }

    /// <summary>
    /// Reads every file under the server's storage root, at any depth, as raw bytes.
    /// </summary>
    private static IEnumerable<byte[]> StoredFiles(RunningServer server)
        => Directory.GetFiles(server.StorageRoot, "*", SearchOption.AllDirectories).Select(File.ReadAllBytes);

    [Fact]
    public async Task Two_folders_with_the_folder_key_stay_in_step_while_the_server_holds_only_sealed_bodies()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        var key = FolderKey.Generate();
        // Only the first folder gets the key written into it; the second agent receives the same
        // key from a separate path.
        FolderKeyHandoff.Write(first, key);
        var secret = "plain words only the folder key opens";

        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        File.WriteAllText(Path.Combine(first, "a.txt"), secret);
        // Waits for the first agent's upload line before looking at the server storage.
        await agentA.WaitUntilAsync(() => Task.FromResult(agentA.Output.Contains("[sync][IMPORTANT][UPLOAD] size=")), "a.txt uploaded");
        // Until another device took it, the server keeps the body: sealed, without the plain text.
        var stored = StoredFiles(server).ToList();
        // At least one stored file starts with the sealed prefix, and none holds the UTF-8 bytes
        // of the plain text anywhere.
        Assert.Contains(stored, bytes => bytes.AsSpan().StartsWith("TBE0"u8));
        Assert.DoesNotContain(stored, bytes => bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes(secret)) >= 0);

        using var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot, HandedOverKey(key)));
        // The second copy must open the body back to the plain text with the handed-over key.
        await agentB.WaitUntilAsync(() => Task.FromResult(ReadOrNull(Path.Combine(second, "a.txt")) == secret), "a.txt opened in the second copy");
        File.WriteAllText(Path.Combine(second, "b.txt"), "back from the second device");
        // The same key works in the other direction, from the second copy back to the first.
        await agentA.WaitUntilAsync(() => Task.FromResult(ReadOrNull(Path.Combine(first, "b.txt")) == "back from the second device"),
            "b.txt opened in the first copy");
        Assert.Contains("[sync][E2E] Sealed upload path=b.txt", agentB.Output);
    }

    [Fact]
    public async Task Identical_content_on_two_devices_makes_no_conflict_copy()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        var second = AgentProcess.TempDir();
        var key = FolderKey.Generate();
        foreach (var folder in new[] { first, second })
        {
            // Both folders get the same key, the same 10-byte file and an empty folder of the same
            // name.
            FolderKeyHandoff.Write(folder, key);
            File.WriteAllText(Path.Combine(folder, "twin.txt"), "same bytes");
            Directory.CreateDirectory(Path.Combine(folder, "same"));
        }

        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        // size=10 matches the ten UTF-8 bytes of the file text.
        await agentA.WaitUntilAsync(() => Task.FromResult(agentA.Output.Contains("[sync][IMPORTANT][UPLOAD] size=10 path=twin.txt")), "twin.txt uploaded");
        using var agentB = new RunningAgent(["sync", second, server.Url, "1", ""], Env(ledgerRoot));
        // Once the second copy reports InSync, its output must hold no conflict line for the
        // identical content.
        await agentB.WaitUntilAsync(() => Task.FromResult(agentB.Output.Contains("\"phase\":\"InSync\"")), "the second copy in step");
        Assert.DoesNotContain("[sync][CONFLICT]", agentB.Output);
    }

    [Fact]
    public async Task A_body_sealed_under_another_key_is_refused_and_a_device_without_the_key_reports_it_missing()
    {
        await using var server = await RunningServer.StartAsync();
        var ledgerRoot = AgentProcess.TempDir();
        var first = AgentProcess.TempDir();
        // otherKey and noKey are folders: one synced with a different, freshly generated key, the
        // other with no key at all.
        var otherKey = AgentProcess.TempDir();
        var noKey = AgentProcess.TempDir();
        FolderKeyHandoff.Write(first, FolderKey.Generate());
        File.WriteAllText(Path.Combine(first, "sealed.txt"), "not for the other key");

        using var agentA = new RunningAgent(["sync", first, server.Url, "1", ""], Env(ledgerRoot));
        await agentA.WaitUntilAsync(() => Task.FromResult(agentA.Output.Contains("[sync][IMPORTANT][UPLOAD] size=")), "sealed.txt uploaded");
        using var wrongKey = new RunningAgent(["sync", otherKey, server.Url, "1", ""], Env(ledgerRoot, HandedOverKey(FolderKey.Generate())));
        using var withoutKey = new RunningAgent(["sync", noKey, server.Url, "1", ""], Env(ledgerRoot));

        // The wrong-key agent logs the body as unsealable; the keyless one reports the missing-key
        // exception by name.
        await wrongKey.WaitUntilAsync(() => Task.FromResult(wrongKey.Output.Contains("reason=unsealable")), "the refused body");
        await withoutKey.WaitUntilAsync(() => Task.FromResult(withoutKey.Output.Contains("FolderKeyUnavailableForDownloadException")),
            "the missing key reported");
        // Neither folder gets the file, so a body that does not open never lands as a file.
        Assert.False(File.Exists(Path.Combine(otherKey, "sealed.txt")));
        Assert.False(File.Exists(Path.Combine(noKey, "sealed.txt")));
    }
}
