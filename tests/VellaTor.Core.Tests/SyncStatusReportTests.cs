/*
 * Checks the agent's status line in both directions. A report written by ToLogLine starts with the
 * "[sync][STATUS] " prefix and parses back even with other text in front of it. Normalize fills in
 * the donor-wait cause and keeps the phase. TryParse refuses plain log lines, broken JSON, a blank
 * folder id and a negative count. SanitizeAffectedPaths keeps only plain relative paths, and its
 * flag decides whether backslash paths survive.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Core.Tests;

public class SyncStatusReportTests
{
    [Fact]
    public void AgentStatusLine_RoundTrips()
    {
        var report = new SyncStatusReport
        {
            FolderId = "folder-1",
            Phase = SyncPhase.Degraded,
            Cause = SyncCause.LocalStorageUnavailable,
            ReportSequence = 7,
            QueuedUploads = 2,
            IncompatibleInboundPaths = ["a/b.txt"],
        };

        var line = report.ToLogLine();

        Assert.StartsWith("[sync][STATUS] ", line);
        // Text before the prefix, here a clock time, does not stop the parse, so a timestamped log
        // line can be read as it is.
        Assert.True(SyncStatusReport.TryParse("12:00:01 " + line, out var parsed));
        Assert.Equal("folder-1", parsed.FolderId);
        Assert.Equal(SyncPhase.Degraded, parsed.Phase);
        Assert.Equal(SyncCause.LocalStorageUnavailable, parsed.Cause);
        Assert.Equal(7, parsed.ReportSequence);
        // The list is nullable, so the test asserts it is set after a successful parse.
        Assert.Equal(["a/b.txt"], parsed.IncompatibleInboundPaths!);
    }

    [Fact]
    public void A_folder_waiting_on_donor_files_reads_as_syncing_not_blocked()
    {
        // No cause is given, so Normalize derives it: two waiting donor files give DonorWait, and
        // the Syncing phase is left as it is rather than turned to Blocked.
        var report = SyncStatusInvariant.Normalize(new SyncStatusReport
        {
            FolderId = "folder-1",
            Phase = SyncPhase.Syncing,
            WaitingForDonorFiles = 2,
        });

        Assert.Equal(SyncCause.DonorWait, report.Cause);
        Assert.Equal(SyncPhase.Syncing, report.Phase);
    }

    [Theory]
    [InlineData("[sync] Uploaded 3 files")]
    [InlineData("[sync][STATUS] {not json")]
    [InlineData("[sync][STATUS] {\"folderId\":\"\"}")]
    [InlineData("[sync][STATUS] {\"folderId\":\"f\",\"queuedUploads\":-1}")]
    public void OtherOrBrokenLines_DoNotParse(string line)
    {
        // Each case fails a different check: no status prefix, JSON that does not parse, a blank
        // folder id, and a count below zero.
        Assert.False(SyncStatusReport.TryParse(line, out _));
    }

    [Fact]
    public void SanitizeAffectedPaths_DropsEscapesAndAmbiguousPaths()
    {
        // From six inputs only the first survives: the parent escape, the rooted path, the
        // backslash path (flag false), the repeated path and the blank entry are all dropped.
        var kept = SyncStatusReport.SanitizeAffectedPaths(["ok/file.txt", "../etc/passwd", "/abs", "win\\path", "ok/file.txt", " "], false);

        Assert.Equal(["ok/file.txt"], kept);
        // With the flag true the same backslash path is kept, so the flag alone decides whether
        // backslashes count as ambiguous.
        Assert.Contains("win\\path", SyncStatusReport.SanitizeAffectedPaths(["win\\path"], true));
    }
}
