// The launcher's profile and ledger folders are process-wide environment variables (as its Main
// sets them), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VellaTor.Launcher.Tests;

/// <summary>
/// A profile of the launcher's own for one test: VELLATOR_APPDATA_DIR (settings, token store, key
/// and role handoffs) and VELLATOR_UPLOAD_LEDGER_DIR under a fresh temp folder, as the README's
/// launch command gives it; the variables are restored and the folder removed at dispose.
/// </summary>
internal sealed class LauncherProfile : IDisposable
{
    private static readonly string[] Variables = ["VELLATOR_APPDATA_DIR", "VELLATOR_UPLOAD_LEDGER_DIR"];
    private readonly Dictionary<string, string?> _previous = new();

    public LauncherProfile()
    {
        Root = TempDir("profile");
        AppData = Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName;
        LedgerRoot = Directory.CreateDirectory(Path.Combine(Root, "ledger")).FullName;
        foreach (var name in Variables) _previous[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", AppData);
        Environment.SetEnvironmentVariable("VELLATOR_UPLOAD_LEDGER_DIR", LedgerRoot);
    }

    public string Root { get; }
    public string AppData { get; }
    public string LedgerRoot { get; }

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string TempDir(string kind)
    {
        var path = Path.Combine(Path.GetTempPath(), "vellator-launcher-tests", kind + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public void Dispose()
    {
        foreach (var (name, value) in _previous) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
