using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QRCoder;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using Avalonia.Input;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebinds this device's Mac keys into file custody. It runs in three phases: a guarded
    /// preflight, quiescing every agent that writes settings or credentials, and a second guarded
    /// staging that writes the helper handoff. A success path ends by closing the window so the
    /// helper can restart the app.
    /// </summary>
    private async Task<MacKeyRecoveryResult> RebindMacOwnKeysAsync(
        string profile,
        MacOwnKeyBinding binding,
        Func<bool> current,
        CancellationToken cancellationToken)
    {
        // One custody transaction owns one snapshot for its entire pre-helper
        // duration. A different credential therefore gets a fresh preparation;
        // there is no process-global "already attempted" suppression. The epoch
        // is released before the long Keychain/helper waits.
        using (var preflight = await ProfileEpochGuard
            .AcquireAsync(profile, cancellationToken))
        {
            // The preflight lease is held only long enough to read the active generation. It is
            // disposed before any quiesce or helper wait.
            var (currentGeneration, _) = MacOwnKeyCustody
                .CaptureActiveGeneration(preflight, binding.DeviceId);
            // The binding's partition is already active and its enrollment is not retired, so
            // custody is in place. Returning here avoids staging a duplicate generation.
            if (currentGeneration.ActivePartition == binding.PartitionId &&
                currentGeneration.Partitions.TryGetValue(
                    binding.PartitionId,
                    out var activePartition) &&
                !currentGeneration.RetiredEnrollments
                    .Contains(activePartition.Enrollment))
                return MacKeyRecoveryResult.FileCustodyActive;
        }

        // The account may have changed while the epoch was awaited. Without this check, a stale
        // account's binding could still close agent admission.
        if (!current())
            return MacKeyRecoveryResult.Changed;

        // From here the window counts as mid-transition. ImportAndActivateMacOwnKeysAsync refuses
        // to start while this flag is set.
        _macCustodyTransitionStarted = true;
        // Once this closes, no concurrent pair handler is already past the
        // admission gate, and the quiesced transport cannot open a new one.
        CloseAgentUiAdmission();

        // Close every settings-file authority first. No status report, lazy
        // UI profile save, auth recovery or clipboard context persistence can
        // race between raw-snapshot capture and helper promotion below.
        if (!(_settingsService is SettingsService settingsService) ||
            !await settingsService.QuiesceForCustodyAsync(cancellationToken))
            return MacKeyRecoveryResult.Unavailable;
        // The lease is kept in a field rather than disposed here, so sign-in stays paused after
        // this method returns.
        _macCustodyAuthPauseLease = await _auth.QuiesceForCustodyAsync(cancellationToken);
        // Each early Unavailable return below leaves the agents already quiesced as they are. This
        // method only resumes nothing on that path.
        if (_macCustodyAuthPauseLease == null ||
            !await _clipboardSync.QuiesceForCustodyAsync(cancellationToken))
            return MacKeyRecoveryResult.Unavailable;

        // Parked folders and folders whose local path no longer exists are left out. Duplicate
        // paths are collapsed with an ordinal, case-sensitive comparison.
        var isolatedFolders = (_settingsService.Raw?.Folders ?? new List<FolderEntry>())
            .Where(folder => !folder.RootMissingParked &&
                             Directory.Exists(folder.LocalPath))
            .Select(folder => folder.LocalPath)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Agent processes are captured before the quiesce. This way the handoff lists workers that
        // were running, even if the quiesce stops them.
        var capturedAgents = _folderRunner.CaptureCustodyProcesses();
        // A false result from either the quiesce or the account check ends the rebind. Folder
        // workers may by then already be paused.
        if (!await _folderRunner.QuiesceForCustodyAsync(cancellationToken, isolatedFolders) ||
            !current())
            return MacKeyRecoveryResult.Unavailable;
        // Re-snapshot the executable account roots only after workers are
        // quiesced.
        isolatedFolders = _folderRunner.CaptureQuiescedCustodyFolderPaths();

        // The decision epoch itself is not retained across XPC/AppKit before
        // body delivery, Keychain promotion and spawn.
        MacCustodyActivationHandoff handoff;
        // This is a fresh epoch lease. The generation is captured again because the profile may
        // have changed while the epoch was released.
        using (var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken))
        {
            // Item1 is the generation, and Item2 is passed to the handoff as its source value.
            var active = MacOwnKeyCustody.CaptureActiveGeneration(
                lease, binding.DeviceId);
            // The lookup on the "device-e2e-keypair" slot throws if the slot is absent. The throw
            // propagates to the caller, because this method has no catch.
            var mac = await MacOwnKeyOwnership.VerifyRebindAsync(
                binding,
                active.Item1.DeviceSlots["device-e2e-keypair"].Value,
                profile,
                cancellationToken);
            // Verification can wait, so the account is rechecked before anything is staged.
            if (!current())
                return MacKeyRecoveryResult.Changed;

            // Build the exact authenticated Mac retirement intent from the
            // same guarded generation before spawning the helper.
            var retireOwedRecord = Services.MacPartitionRetireOwedRecord.ReadAt(
                Services.MacPartitionRetireOwedRecord.DefaultPath);
            // Fingerprints are deduplicated ordinally. A missing retire-owed record yields an
            // empty set, not null.
            var retiredFingerprints = (retireOwedRecord?
                .Select(entry => entry.Fingerprint)
                .Distinct(StringComparer.Ordinal)
                .ToArray()) ?? Array.Empty<string>();
            // A missing slot map falls back to an empty ordinal dictionary. SlotsOf is then still
            // called for each fingerprint.
            var retiredSlots = Services.MacPartitionRetireOwedRecord.ReadSlotsAt(
                Services.MacPartitionRetireOwedRecord.DefaultPath) ??
                new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
            // Each retired fingerprint maps to its slots. ToDictionary would throw on duplicate
            // keys, which the Distinct above prevents.
            var prepared = MacOwnKeyCustody.PrepareVerifiedRebind(
                active.Item1,
                binding,
                mac,
                retiredFingerprints,
                retiredFingerprints.ToDictionary(
                    fingerprint => fingerprint,
                    fingerprint => Services.MacPartitionRetireOwedRecord
                        .SlotsOf(retiredSlots, fingerprint),
                    StringComparer.Ordinal));
            // The staged generation is recorded before the helper starts. If the process fails
            // later, TryDisarmPendingMacCustodyAsync can still find and abort it.
            MacOwnKeyPreparedGeneration staged =
                MacOwnKeyCustody.StageGeneration(lease, binding.DeviceId, prepared, cancellationToken);
            _macCustodyPendingGeneration = staged;

            // The process handle is disposed at the end of the lease block, after CaptureProcess
            // has read it.
            using var currentProcess = Process.GetCurrentProcess();
            // The handoff needs the apphost path and its digest. With no path to relaunch, the
            // rebind throws.
            string executable = Environment.ProcessPath ??
                throw new IOException("The apphost is unavailable.");
            // The first argument is the handoff format version, fixed at 1. The Guid makes each
            // attempt unique. Settings and session file digests let the helper detect edits made
            // after staging. The helper deadline is five minutes from now.
            handoff = new MacCustodyActivationHandoff(
                1,
                Guid.NewGuid(),
                ClientVersionInfo.GitSha,
                MacOwnKeyActivation.CaptureProcess(currentProcess),
                executable,
                MacOwnKeyActivation.FileDigest(executable),
                staged,
                binding,
                "file-rebind",
                active.Item2,
                MacOwnKeyActivation.FileDigest(Path.Combine(profile, "launcher-settings.json")),
                MacOwnKeyActivation.FileDigest(Path.Combine(
                    profile, "account-session.json")),
                Bootstrap: null,
                ApprovalSha256: mac,
                HelperDeadlineUtc: DateTimeOffset.UtcNow.AddMinutes(5),
                IsolatedFolders: isolatedFolders,
                // Transfer recovery ownership for every transport process that
                // could observe the prior credential.
                ApprovedAgentProcesses: capturedAgents);
            // The handoff is written while the epoch lease is still held, so it matches the staged
            // generation.
            MacOwnKeyActivation.WriteHandoff(lease, handoff);
        }

        // AppKit approval, the XPC body round trip and Keychain verification
        // are outside every per-user epoch.
        if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(
                handoff, cancellationToken))
        {
            // Abort uses its own budget rather than the cancellation token, because that token may
            // already be cancelled.
            await AbortMacCustodyWithIndependentBudgetAsync(handoff.Prepared);
            _macCustodyPendingGeneration = null;
            return MacKeyRecoveryResult.Unavailable;
        }

        // A cancellation that arrives after the helper reports ready still aborts the staged
        // generation instead of exiting.
        if (cancellationToken.IsCancellationRequested)
        {
            await AbortMacCustodyWithIndependentBudgetAsync(handoff.Prepared);
            _macCustodyPendingGeneration = null;
            return MacKeyRecoveryResult.Cancelled;
        }
        // The flag is set before Close is posted. Close runs later on the UI thread, after this
        // result is returned.
        _macCustodyExitApproved = true;
        Dispatcher.UIThread.Post(Close);
        return MacKeyRecoveryResult.Restarting;
    }

}
