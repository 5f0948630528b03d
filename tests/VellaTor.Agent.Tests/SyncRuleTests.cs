/*
 * Checks the agent's sync rules through Program's static helpers: matching of exclusion patterns
 * against paths under a root folder, naming of conflict copies beside a target, and the delta
 * path. That path reads a signature saved for the basis file, builds an upload delta from the new
 * bytes and applies it back onto the basis. The exclusion tests only compare path strings, while
 * the conflict and delta tests work in a fresh folder from AgentProcess.TempDir.
 */
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Signature;

namespace VellaTor.Agent.Tests;

/// <summary>The rules the sync loop rests on: which local paths it leaves alone, where a
/// conflicting copy goes, and that a delta against the last synced signature rebuilds the file.</summary>
public class SyncRuleTests
{
    /// <summary>
    /// No test here creates this folder; the exclusion tests only build path strings under it.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "vellator-rules-root");
    /// <summary>
    /// Four pattern shapes: a file-name glob, a folder name with a trailing slash that matches at
    /// any depth (src/build but not builder), a relative folder path, and a file-name prefix.
    /// </summary>
    private static readonly HashSet<string> Excludes = ["*.tmp", "build/", "docs/drafts", "~$*"];

    [Theory]
    [InlineData("notes.tmp", true)]
    [InlineData("a/b/cache.tmp", true)]
    [InlineData("build/out.bin", true)]
    [InlineData("src/build/out.bin", true)]
    [InlineData("docs/drafts/plan.md", true)]
    [InlineData("docs/~$report.docx", true)]
    [InlineData("docs/final/plan.md", false)]
    [InlineData("notes.tmp.txt", false)]
    [InlineData("builder/out.bin", false)]
    public void Exclude_patterns_match_file_names_and_whole_folders(string relative, bool excluded)
    {
        // The rows use forward slashes, and swapping them for the platform separator lets the same
        // rows run on Windows and Unix.
        var full = Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

        Assert.Equal(excluded, Program.IsExcluded(full, Root, Excludes));
    }

    [Fact]
    public void Nothing_is_excluded_without_patterns_or_outside_the_root()
    {
        Assert.False(Program.IsExcluded(Path.Combine(Root, "x.tmp"), Root, new HashSet<string>()));
        // x.tmp matches a pattern, so this false shows that a path outside Root is not excluded
        // even when a pattern would match it.
        Assert.False(Program.IsExcluded(Path.Combine(Path.GetTempPath(), "elsewhere", "x.tmp"), Root, Excludes));
    }

    [Fact]
    public void A_conflict_copy_sits_beside_the_file_and_never_overwrites_an_earlier_copy()
    {
        var folder = AgentProcess.TempDir();
        var target = Path.Combine(folder, "report.docx");

        var first = Program.BuildConflictPath(target);
        // Writing the first copy to disk makes the second call step around an existing file, so
        // the two names can only differ if the builder checks the disk.
        File.WriteAllText(first, "mine");
        var second = Program.BuildConflictPath(target);

        Assert.Equal(folder, Path.GetDirectoryName(first));
        Assert.StartsWith("report.conflict-", Path.GetFileName(first));
        Assert.EndsWith(".docx", first);
        Assert.NotEqual(first, second);
        Assert.False(File.Exists(second));
    }

    [Fact]
    public void A_delta_against_the_saved_signature_rebuilds_the_new_version()
    {
        var folder = AgentProcess.TempDir();
        var basis = Path.Combine(folder, "data.bin");
        // The fixed seed keeps the 64 KiB basis the same on every run, so the size bound at the
        // end can be reproduced.
        var random = new Random(7);
        var oldBytes = new byte[64 * 1024];
        random.NextBytes(oldBytes);
        File.WriteAllBytes(basis, oldBytes);
        var signaturesRoot = Path.Combine(folder, ".vellator", "signatures");
        Program.SaveSignatureBestEffort(basis, signaturesRoot, "data.bin");
        // The new version changes one block and appends data.
        var newBytes = oldBytes.ToArray();
        newBytes[10_000] ^= 0xFF;
        newBytes = [.. newBytes, .. "appended"u8.ToArray()];

        using var delta = new MemoryStream();
        using (var signature = DeltaSignatureWriter.OpenForRead(Program.SignaturePathFor(signaturesRoot, "data.bin")))
            UploadDeltaBuilder.Build(new MemoryStream(newBytes), new SignatureReader(signature, null),
                new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(delta, 4096)), CancellationToken.None);
        // Writing left the stream at its end, so it is rewound for the reader to see the delta
        // from its first byte.
        delta.Position = 0;
        using var rebuilt = new MemoryStream();
        using (var basisStream = File.OpenRead(basis))
            new DeltaApplier(4096).Apply(basisStream, new BinaryDeltaReader(delta, null, 4096), rebuilt);

        Assert.Equal(newBytes, rebuilt.ToArray());
        // The new file is 65,544 bytes (65,536 plus the 8 appended), so the delta must stay under
        // 16,386 bytes, and most of the file has to travel as copy references to the basis rather
        // than as data.
        Assert.True(delta.Length < newBytes.Length / 4);
    }
}
