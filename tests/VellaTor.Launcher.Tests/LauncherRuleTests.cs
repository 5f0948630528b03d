using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using static VellaTor.Launcher.Cross.MainWindow;

namespace VellaTor.Launcher.Tests;

/// <summary>The rules the launcher's jobs rest on: which folder agents may start, how an agent's
/// oversized status is refused, how a folder's status and a sync check read their evidence, how a second start reaches the
/// running launcher.</summary>
public sealed class LauncherRuleTests
{
    [Fact]
    public void No_agent_is_started_for_a_nested_root_a_left_folder_or_a_paused_one()
    {
        using var profile = new LauncherProfile();
        var outer = Directory.CreateDirectory(Path.Combine(profile.Root, "Work")).FullName;
        var nested = Directory.CreateDirectory(Path.Combine(outer, "Sub")).FullName;
        var left = Directory.CreateDirectory(Path.Combine(profile.Root, "Left")).FullName;
        var paused = Directory.CreateDirectory(Path.Combine(profile.Root, "Paused")).FullName;
        var folders = new[]
        {
            new FolderEntry(outer, "outer", "Work"),
            new FolderEntry(nested, "nested", "Sub"),
            new FolderEntry(left, "left", "Left", AccessRemovalReason: FolderAccessRemovalReason.LeftByCurrentUser),
            new FolderEntry(paused, "paused", "Paused"),
        };
        var runner = new FolderRunnerService();
        runner.SetPaused("paused", true);
        var log = new List<string>();
        try
        {
            foreach (var id in new[] { "nested", "left", "paused" })
                Assert.Equal(0, runner.StartProcessForFolder(id, folders, "http://127.0.0.1:9", "token", 3, "",
                    "dev-rules", "Test PC", "u1", "", log.Add));

            // Two agents never sync nested roots; a left or paused folder gets no start intent at all.
            Assert.Contains(log, line => line.StartsWith("Folder start blocked: ", StringComparison.Ordinal) && line.Contains(nested));
            Assert.False(runner.HasPendingStart);
            Assert.Equal(0, runner.LiveProcessCount);
        }
        finally
        {
            runner.Close();
        }
    }

    [Fact]
    public void An_oversized_agent_status_is_refused_keeping_only_its_own_folders_critical_signal()
    {
        var now = DateTimeOffset.UtcNow;
        AgentUiEvent Event(string folderId, SyncCause cause) => new(AgentUiEventKind.Output, "f1", Guid.NewGuid(), 1, now,
            new SyncStatusReport
            {
                FolderId = folderId, Phase = SyncPhase.Blocked, Cause = cause, ReportedAtUtc = now,
                AssignmentGeneration = 1, AgentInstanceId = "dev:42", ReportSequence = 3,
            }.ToLogLine());

        var diskFull = Event("f1", SyncCause.DiskAdmission).Prepare(maximumBytes: 1024);
        var otherFolder = Event("f2", SyncCause.DiskAdmission).Prepare(maximumBytes: 1024);
        var rootGone = Event("f1", SyncCause.RootBinding).Prepare(maximumBytes: 1024);
        var small = Event("f1", SyncCause.DiskAdmission).Prepare(maximumBytes: AgentUiAdmission.MaximumRecordBytes);

        Assert.Equal(AgentUiEventKind.Rejected, diskFull.Kind);
        Assert.StartsWith("ERR: Agent UI observation exceeded the admission limit", diskFull.Line);
        Assert.Equal(FolderStatusSignal.DiskFull, diskFull.Critical);
        Assert.Equal(3, diskFull.RefusedEnvelope?.Sequence); // kept to mark the current offer
        Assert.Equal(FolderStatusSignal.None, otherFolder.Critical);
        Assert.Equal(FolderStatusSignal.RootMissing, rootGone.Critical);
        Assert.Equal(AgentUiEventKind.Output, small.Kind);
    }

    [Fact]
    public void A_folder_status_is_shown_as_fact_only_while_its_evidence_is_current()
    {
        var now = DateTimeOffset.UtcNow;
        FolderStatusDiagnosisSnapshot Syncing(DateTimeOffset received) => new()
        {
            State = FolderSyncState.Syncing, RowKind = FolderRowKind.Syncing, NowUtc = now,
            Report = new SyncStatusReport { FolderId = "f1", Phase = SyncPhase.Push, ReportedAtUtc = received },
            ReportReceivedUtc = received,
        };

        Assert.Equal("folder.syncing", FolderStatusDiagnosisProjector.Project(Syncing(now)).Code);
        // An hour-old "syncing" report is quoted as the last known state, not shown as current.
        var stale = FolderStatusDiagnosisProjector.Project(Syncing(now.AddHours(-1)));
        Assert.Equal("folder.status_stale", stale.Code);
        Assert.Equal(Loc.TF("Invitations_LastKnownFmt", FolderStatusDiagnosisProjector.Project(Syncing(now)).Headline), stale.Headline);
        // Checking cannot stay on screen once its deadline passed.
        Assert.Equal("folder.checking_timed_out", FolderStatusDiagnosisProjector.Project(new FolderStatusDiagnosisSnapshot
        {
            State = FolderSyncState.Checking, RowKind = FolderRowKind.Checking, NowUtc = now, CheckingDeadlineUtc = now.AddMinutes(-1),
        }).Code);
    }

    [Fact]
    public void A_sync_check_ignores_a_stale_devices_report_and_names_the_differing_device()
    {
        var now = DateTimeOffset.UtcNow;
        SyncCheckDeviceState Device(string id, bool self, DateTimeOffset seen, params (string Folder, string Digest)[] reports) =>
            new(id, id, "linux", self, false, true, seen,
                reports.Select(r => new SyncCheckFolderState(r.Folder, r.Digest, 1, 10, "idle", true, false, false)).ToList());
        var devices = new[]
        {
            Device("laptop", true, now, ("f1", "aaa"), ("f2", "ccc")),
            Device("desktop", false, now, ("f1", "aaa"), ("f2", "ddd")),
            // Gone for an hour: its report neither keeps nor fakes agreement.
            Device("old-phone", false, now.AddHours(-1), ("f1", "bbb"), ("f2", "ccc")),
        };

        // The round compares each folder across its subscribed devices (the relay's memberships).
        IReadOnlySet<string> all = new HashSet<string> { "laptop", "desktop", "old-phone" };
        var outcome = SyncCheckEvaluator.Evaluate(["f1", "f2"], devices, now.AddMinutes(-5),
            new Dictionary<string, IReadOnlySet<string>> { ["f1"] = all, ["f2"] = all });

        var f1 = outcome.Folders.Single(f => f.FolderId == "f1");
        Assert.Equal(SyncCheckStatus.Pass, f1.Status);
        Assert.Equal(SyncCheckCellState.Offline, f1.Cells.Single(c => c.DeviceId == "old-phone").State);
        var f2 = outcome.Folders.Single(f => f.FolderId == "f2");
        Assert.Equal(SyncCheckStatus.Divergence, f2.Status);
        Assert.Equal("Differing devices: desktop", f2.Detail);
        // The worst folder decides the round, and a divergence ends it.
        Assert.Equal(SyncCheckStatus.Divergence, outcome.Overall);
        Assert.True(SyncCheckEvaluator.ShouldFinalizeRound(outcome, expired: false, graceElapsed: false));
        Assert.Equal(["old-phone"], outcome.OfflineDeviceNames);
    }

    [Fact]
    public void A_second_launcher_start_hands_its_link_to_the_running_one()
    {
        var name = "vellator-test-" + Guid.NewGuid().ToString("N");
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var first = SingleInstanceGuard.TryAcquire(name))
        {
            Assert.NotNull(first);
            first.UrlReceived += url => received.TrySetResult(url);
            first.StartListening();

            Assert.True(SingleInstanceGuard.TryForwardUrl("vellator://join/abc", name));
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal("vellator://join/abc", received.Task.Result);
            // A line break would split the one-line protocol: refused before it is sent.
            Assert.False(SingleInstanceGuard.TryForwardUrl("vellator://a\nactivate", name));
        }

        // With no instance running, nothing takes the link: the new start runs itself.
        Assert.False(SingleInstanceGuard.TryForwardUrl("vellator://join/abc", name));
    }

    [Fact]
    public void A_full_list_of_sent_files_drops_the_oldest_send_and_keeps_the_newest()
    {
        using var profile = new LauncherProfile();
        SentFileLocalStore.PathOverride = Path.Combine(profile.Root, "sent-files-local.json");
        SentFileLocalStore.InvalidateCache();
        try
        {
            // The store holds 400 sends: the 401st and 402nd each push out the oldest one.
            for (var i = 0; i <= 401; i++) SentFileLocalStore.Record("t" + i, "/src/" + i);
            Assert.Null(SentFileLocalStore.TryGet("t1"));
            Assert.Equal("/src/401", SentFileLocalStore.TryGet("t401"));
        }
        finally
        {
            SentFileLocalStore.PathOverride = null;
            SentFileLocalStore.InvalidateCache();
        }
    }

    [Fact]
    public void A_transfers_source_that_reloads_after_a_read_keeps_the_screen_settled_and_answers_without_local_history()
    {
        var settled = new TransferSourceSettledMemory();
        var context = new TransferSourceSettledMemory.TransferOperationContextKey("http://relay", "u1", "d1", 1);
        var read = new TransferRefreshSources(TransferSourceRefreshState.Succeeded,
            TransferSourceRefreshState.NotSupported, TransferSourceRefreshState.NotSupported);
        Assert.Equal(TransfersState.Populated, TransferScreenComposition.Compose(settled, context, read, 1));
        // The next refresh starts with the source loading again: the screen keeps the list it read.
        Assert.Equal(TransfersState.Populated, TransferScreenComposition.Compose(settled, context,
            read with { Manual = TransferSourceRefreshState.Loading }, 1));
        // A succeeded read is the live answer: locally saved sent rows are not added to it.
        Assert.Empty(ManualSentRowsForProjection(TransferSourceRefreshState.Succeeded, [],
            () => [new TransferViewModel { Id = "kept-locally" }]));
    }
}
