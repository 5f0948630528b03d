using System.Diagnostics;
using System.Text.Json;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The activation helper: a sub-process of the launcher's own executable that finishes a staged
/// own-key custody generation once the process that staged it is gone. The staging process leaves a
/// handoff and a pointer to it (operation, generation, handoff digest) in the custody control
/// directory; the helper checks both, waits for the recorded parent and agents to end, commits the
/// prepared generation and clears the pointer. On any other platform than macOS nothing here runs.
/// </summary>
internal static partial class MacOwnKeyActivation
{
    /// <summary>The helper's argument: <c>--mac-own-key-activation {operationId} [--resume]</c>.</summary>
    internal const string HelperArgument = "--mac-own-key-activation";
    private const string ResumeArgument = "--resume";
    internal const string OperationPointerSlot = "own-key-activation-current-operation";
    internal const string HandoffSlot = "own-key-activation-handoff-v1";
    private const string ReadyLine = "READY";
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IndependentAbortBudget = TimeSpan.FromSeconds(10);
    private const int ExitActivated = 0;
    private const int ExitBadArguments = 2;
    private const int ExitRefused = 72;
    private static readonly TimeSpan LeaseTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ParentPollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Runs the helper when the arguments name it. False (and exit code 0) for the launcher's own
    /// arguments, and on every platform but macOS.
    /// </summary>
    internal static bool TryDispatch(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!OperatingSystem.IsMacOS() || args is not { Length: >= 1 } || !string.Equals(args[0], HelperArgument, StringComparison.Ordinal))
            return false;
        var resume = args.Length == 3 && string.Equals(args[2], ResumeArgument, StringComparison.Ordinal);
        exitCode = args.Length is 2 or 3 && (args.Length == 2 || resume)
                   && Guid.TryParseExact(args[1], "D", out var operationId) && operationId != Guid.Empty
            ? RunHelper(LauncherRuntimeOptions.GetVellaTorPath(), operationId, resume)
            : ExitBadArguments;
        return true;
    }

    /// <summary>
    /// At startup: when the profile holds a pending activation, hands its operation to
    /// <paramref name="resumeHelper"/> and reports its exit code; this process then does not start
    /// normally. False when nothing is pending, and on every platform but macOS. An unreadable
    /// pointer is a refusal, never a normal start over half-activated custody.
    /// </summary>
    internal static bool TryResumeCore(string profile, Func<Guid, int> resumeHelper, out int exitCode)
    {
        ArgumentNullException.ThrowIfNull(resumeHelper);
        exitCode = 0;
        if (!OperatingSystem.IsMacOS())
            return false;
        var directory = Path.Combine(profile, MacOwnKeyCustody.DirectoryName);
        if (!Directory.Exists(directory))
            return false;
        var files = MacOwnKeyCustodyFiles.Open(directory, logDiagnostics: true);
        if (files is null)
        {
            exitCode = ExitRefused;
            return true;
        }
        var pointer = files.Read(OperationPointerSlot);
        if (pointer.State == SecureStoreState.NotFound)
            return false;
        exitCode = pointer.State == SecureStoreState.Found && TryParse<MacCustodyOperationPointer>(pointer.Value, out var parsed)
                   && parsed!.Protocol == 1 && parsed.OperationId != Guid.Empty
            ? resumeHelper(parsed.OperationId)
            : ExitRefused;
        return true;
    }

    /// <summary>Starts this executable as the activation helper for a pending operation and waits for its exit code.</summary>
    internal static int ResumeProductionHelper(Guid operationId)
    {
        var executable = Environment.ProcessPath;
        if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(executable) || operationId == Guid.Empty)
            return ExitRefused;
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        start.ArgumentList.Add(HelperArgument);
        start.ArgumentList.Add(operationId.ToString("D"));
        start.ArgumentList.Add(ResumeArgument);
        try
        {
            using var helper = Process.Start(start);
            if (helper is null)
                return ExitRefused;
            helper.WaitForExit();
            return helper.ExitCode;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return ExitRefused;
        }
    }

    /// <summary>
    /// The helper's work. The lease is held only to read and to commit, never while waiting for the
    /// parent, which needs it to shut down. A handoff that expires first is aborted.
    /// </summary>
    private static int RunHelper(string profile, Guid operationId, bool resume)
    {
        try
        {
            MacCustodyActivationHandoff handoff;
            string handoffSha256;
            using (var lease = ProfileEpochGuard.Acquire(profile, LeaseTimeout))
            {
                var read = ReadPending(lease, operationId);
                if (read.Outcome != PendingOutcome.Found)
                    return read.Outcome == PendingOutcome.None ? ExitActivated : ExitRefused;
                handoff = read.Handoff!;
                handoffSha256 = read.HandoffSha256!;
            }
            if (!resume)
            {
                // The staging process waits for this line before it exits; nothing else is
                // written, since its end of the pipe closes with it.
                Console.Out.WriteLine(ReadyLine);
                Console.Out.Flush();
            }

            var released = WaitForRelease(handoff);
            using (var lease = ProfileEpochGuard.Acquire(profile, LeaseTimeout))
            {
                var read = ReadPending(lease, operationId);
                // The same handoff by its digest: a record holding arrays never equals a fresh read of itself.
                if (read.Outcome != PendingOutcome.Found || read.HandoffSha256 != handoffSha256)
                    return read.Outcome == PendingOutcome.None ? ExitActivated : ExitRefused;
                if (!released)
                {
                    MacOwnKeyCustody.AbortPreparedGeneration(lease, handoff.Prepared);
                    ClearPending(lease, read.Files!);
                    return ExitRefused;
                }
                MacOwnKeyCustody.CommitPreparedGeneration(lease, handoff.Prepared, CancellationToken.None);
                ClearPending(lease, read.Files!);
            }

            // A resumed activation returns to the launcher that asked for it; a detached one
            // restarts the launcher it replaced, when that executable is still the recorded one.
            if (!resume && File.Exists(handoff.RestartExecutable)
                && string.Equals(FileDigest(handoff.RestartExecutable), handoff.RestartExecutableSha256, StringComparison.Ordinal))
            {
                using var restarted = Process.Start(new ProcessStartInfo(handoff.RestartExecutable) { UseShellExecute = false });
            }
            return ExitActivated;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                                          or TimeoutException or OperationCanceledException or JsonException
                                          or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return ExitRefused;
        }
    }

    private enum PendingOutcome { None, Found, Invalid }

    private sealed record PendingRead(
        PendingOutcome Outcome, MacCustodyActivationHandoff? Handoff = null, MacOwnKeyCustodyFiles? Files = null, string? HandoffSha256 = null);

    /// <summary>
    /// The pending handoff of this operation: its pointer names this operation, the handoff's digest
    /// is the pointer's, and the handoff names the same operation, generation and profile.
    /// </summary>
    private static PendingRead ReadPending(ProfileEpochGuard.ProfileEpochLease lease, Guid operationId)
    {
        var files = MacOwnKeyCustodyFiles.Open(Path.Combine(lease.ProfileRoot, MacOwnKeyCustody.DirectoryName), logDiagnostics: true);
        if (files is null)
            return new PendingRead(PendingOutcome.Invalid);
        var pointerRead = files.Read(OperationPointerSlot);
        if (pointerRead.State == SecureStoreState.NotFound)
            return new PendingRead(PendingOutcome.None);
        if (pointerRead.State != SecureStoreState.Found || !TryParse<MacCustodyOperationPointer>(pointerRead.Value, out var pointer)
            || pointer!.Protocol != 1 || pointer.OperationId != operationId)
            return new PendingRead(PendingOutcome.Invalid);
        var handoffRead = files.Read(HandoffSlot);
        if (handoffRead.State != SecureStoreState.Found || !string.Equals(Digest(handoffRead.Value), pointer.HandoffSha256, StringComparison.Ordinal)
            || !TryParse<MacCustodyActivationHandoff>(handoffRead.Value, out var handoff)
            || handoff!.Protocol != 1 || handoff.OperationId != operationId
            || handoff.Prepared.Journal.Generation != pointer.Generation
            || handoff.Prepared.ProfileRoot != lease.ProfileRoot)
            return new PendingRead(PendingOutcome.Invalid);
        return new PendingRead(PendingOutcome.Found, handoff, files, pointer.HandoffSha256);
    }

    /// <summary>
    /// Waits until the staging process and the agents it recorded are provably gone. False when the
    /// handoff expires first or any of them cannot be told apart from a live one.
    /// </summary>
    private static bool WaitForRelease(MacCustodyActivationHandoff handoff)
    {
        while (true)
        {
            var states = handoff.ApprovedAgentProcesses.Append(handoff.Parent).Select(InspectProcess).ToList();
            if (states.All(state => state == CustodyProcessState.Gone))
                return true;
            if (DateTimeOffset.UtcNow >= handoff.HelperDeadlineUtc)
                return false;
            Thread.Sleep(ParentPollInterval);
        }
    }

    /// <summary>The handoff goes before its pointer, so a pointer never names a handoff that is gone.</summary>
    private static void ClearPending(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyCustodyFiles files)
    {
        if (!files.Delete(HandoffSlot) || !files.Delete(OperationPointerSlot))
            throw new IOException("The finished activation could not be cleared.");
        lease.FlushProfileDirectory();
    }

    private static bool TryParse<T>(string? text, out T? value) where T : class
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        try
        {
            value = JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (JsonException)
        {
            return false;
        }
        return value is not null;
    }

    /// <summary>
    /// Records a staged activation for the helper: the handoff, then the pointer naming its
    /// operation, generation and digest. Written under the lease that staged the generation.
    /// </summary>
    internal static void WriteHandoff(ProfileEpochGuard.ProfileEpochLease lease, MacCustodyActivationHandoff handoff)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(handoff);
        if (handoff.Protocol != 1 || handoff.OperationId == Guid.Empty || handoff.Prepared.ProfileRoot != lease.ProfileRoot)
            throw new InvalidDataException("The activation handoff does not belong to this profile.");
        var files = MacOwnKeyCustodyFiles.Open(
                        Path.Combine(lease.ProfileRoot, MacOwnKeyCustody.DirectoryName), false, handoff.Prepared.ControlIdentity, true)
                    ?? throw new IOException("Custody control directory changed.");
        var text = JsonSerializer.Serialize(handoff, Json);
        var pointer = JsonSerializer.Serialize(
            new MacCustodyOperationPointer(1, handoff.OperationId, handoff.Prepared.Journal.Generation, Digest(text)), Json);
        if (!files.Write(HandoffSlot, text) || !files.Write(OperationPointerSlot, pointer))
            throw new IOException("The activation handoff could not be made durable.");
        if (files.Read(OperationPointerSlot).Value != pointer)
            throw new IOException("The activation handoff readback changed.");
        lease.FlushProfileDirectory();
    }

    /// <summary>
    /// Starts the helper for a written handoff and waits until it has checked the handoff and
    /// answered READY. False when it cannot start, ends or stays silent first, or is cancelled; the
    /// caller then aborts the staged generation.
    /// </summary>
    internal static async Task<bool> StartHelperAndAwaitReadyAsync(
        MacCustodyActivationHandoff handoff, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        var executable = Environment.ProcessPath;
        if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(executable))
            return false;
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true };
        start.ArgumentList.Add(HelperArgument);
        start.ArgumentList.Add(handoff.OperationId.ToString("D"));
        Process? helper;
        try
        {
            helper = Process.Start(start);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
        if (helper is null)
            return false;
        using (helper)
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            wait.CancelAfter(ReadyTimeout);
            try
            {
                var line = await helper.StandardOutput.ReadLineAsync(wait.Token).ConfigureAwait(false);
                if (string.Equals(line, ReadyLine, StringComparison.Ordinal))
                    return true;
            }
            catch (OperationCanceledException)
            {
            }
            // A helper that did not answer must not commit later behind the caller's abort.
            try
            {
                helper.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Aborts a staged generation under a lease of its own time budget, whatever the caller's
    /// cancellation, and clears a handoff that names it.
    /// </summary>
    internal static async Task AbortWithIndependentBudgetAsync(MacOwnKeyPreparedGeneration prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        using var budget = new CancellationTokenSource(IndependentAbortBudget);
        using var lease = await ProfileEpochGuard.AcquireAsync(prepared.ProfileRoot, budget.Token).ConfigureAwait(false);
        MacOwnKeyCustody.AbortPreparedGeneration(lease, prepared);
        var files = MacOwnKeyCustodyFiles.Open(
            Path.Combine(lease.ProfileRoot, MacOwnKeyCustody.DirectoryName), false, prepared.ControlIdentity, true);
        if (files is null)
            return;
        var pointer = files.Read(OperationPointerSlot);
        if (pointer.State == SecureStoreState.Found
            && TryParse<MacCustodyOperationPointer>(pointer.Value, out var parsed)
            && parsed!.Generation == prepared.Journal.Generation)
            ClearPending(lease, files);
    }
}
