using System.Diagnostics;
using System.Text;
using System.Text.Json;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The Keychain access confirmation of macOS key recovery, run in a sub-process of the launcher's
/// own executable so the system prompts name it and no profile epoch is held while they wait. The
/// helper confirms the profile is still the one whose identity it was given and still in legacy
/// custody, then asks the user to allow each own-key item this app cannot read silently yet
/// (Imported once all are allowed; AlreadyUsesDeviceKey when none needed it). It writes
/// <c>progress {done}/{total}</c> lines and one <c>result {MacKeyRecoveryResult}</c> line.
/// </summary>
internal static class MacKeyAccessRecoveryProcess
{
    /// <summary>The helper's argument: <c>--mac-key-access-recovery {profile identity, base64 JSON}</c>.</summary>
    internal const string HelperArgument = "--mac-key-access-recovery";
    private const string ProgressPrefix = "progress ";
    private const string ResultPrefix = "result ";
    private const int ExitDone = 0;
    private const int ExitBadArguments = 2;
    private static readonly TimeSpan LeaseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The Keychain recovery exists on macOS only; elsewhere the launcher keeps its own token store.</summary>
    internal static bool IsSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// Runs the helper when the arguments name it. False (and exit code 0) for the launcher's own
    /// arguments, and on every platform but macOS.
    /// </summary>
    internal static bool TryDispatch(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!IsSupported || args is not { Length: >= 1 } || !string.Equals(args[0], HelperArgument, StringComparison.Ordinal))
            return false;
        if (args.Length != 2 || !TryReadIdentity(args[1], out var identity))
        {
            exitCode = ExitBadArguments;
            return true;
        }
        var result = RunHelper(identity!, line => Console.Out.WriteLine(line));
        Console.Out.WriteLine(ResultPrefix + result);
        Console.Out.Flush();
        exitCode = ExitDone;
        return true;
    }

    /// <summary>
    /// Runs the helper for the profile <paramref name="identity"/> names and waits for its answer.
    /// Cancellation ends the helper and answers Cancelled; a helper that ends without an answer,
    /// or cannot start, answers Unavailable.
    /// </summary>
    internal static async Task<MacKeyRecoveryResult> AuthorizeAsync(
        ProfileEpochLeaseIdentity identity, CancellationToken cancellationToken, Action<int, int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var executable = Environment.ProcessPath;
        if (!IsSupported || string.IsNullOrWhiteSpace(executable))
            return MacKeyRecoveryResult.Unavailable;
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true };
        start.ArgumentList.Add(HelperArgument);
        start.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(identity))));
        Process? helper;
        try
        {
            helper = Process.Start(start);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        if (helper is null)
            return MacKeyRecoveryResult.Unavailable;
        using (helper)
        {
            var result = MacKeyRecoveryResult.Unavailable;
            try
            {
                while (await helper.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                {
                    if (TryReadProgress(line, out var done, out var total))
                        progress?.Invoke(done, total);
                    else if (line.StartsWith(ResultPrefix, StringComparison.Ordinal)
                             && Enum.TryParse<MacKeyRecoveryResult>(line[ResultPrefix.Length..], ignoreCase: false, out var answered)
                             && Enum.IsDefined(answered))
                        result = answered;
                }
                await helper.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                return helper.ExitCode == ExitDone ? result : MacKeyRecoveryResult.Unavailable;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                try
                {
                    helper.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                return MacKeyRecoveryResult.Cancelled;
            }
        }
    }

    /// <summary>
    /// The helper's work: a changed profile answers Changed, custody already moved off the legacy
    /// store answers Unavailable; otherwise the user's answers to the Keychain prompts decide.
    /// </summary>
    private static MacKeyRecoveryResult RunHelper(ProfileEpochLeaseIdentity identity, Action<string> write)
    {
        ProfileEpochGuard.ProfileEpochLease lease;
        try
        {
            lease = ProfileEpochGuard.Acquire(identity, LeaseTimeout);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or TimeoutException)
        {
            return MacKeyRecoveryResult.Changed;
        }
        try
        {
            MacKeyAccessRecovery.RequireLegacyCustody(lease);
        }
        catch (InvalidDataException)
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        finally
        {
            lease.Dispose();
        }
        var keys = new NativeMacNoPromptGenericPasswordApi();
        // Keys this app can already read without a prompt need no confirmation.
        var silent = MacKeyAccessRecovery.CheckExistingAccess(
            keys, (service, account) => keys.Read(service, account).Status, CancellationToken.None);
        if (silent != MacKeyRecoveryResult.Unavailable)
            return silent == MacKeyRecoveryResult.AccessRestored ? MacKeyRecoveryResult.AlreadyUsesDeviceKey : silent;
        var confirmed = MacKeyAccessRecovery.CheckExistingAccess(
            keys, keys.AuthorizeExistingItem, CancellationToken.None,
            (done, total) => write($"{ProgressPrefix}{done}/{total}"));
        return confirmed == MacKeyRecoveryResult.AccessRestored ? MacKeyRecoveryResult.Imported : confirmed;
    }

    private static bool TryReadIdentity(string text, out ProfileEpochLeaseIdentity? identity)
    {
        identity = null;
        try
        {
            identity = JsonSerializer.Deserialize<ProfileEpochLeaseIdentity>(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
        }
        catch (Exception error) when (error is FormatException or JsonException or ArgumentException)
        {
            return false;
        }
        return identity is { ProfileRoot.Length: > 0 };
    }

    private static bool TryReadProgress(string line, out int done, out int total)
    {
        done = total = 0;
        if (!line.StartsWith(ProgressPrefix, StringComparison.Ordinal))
            return false;
        var parts = line[ProgressPrefix.Length..].Split('/');
        return parts.Length == 2 && int.TryParse(parts[0], out done) && int.TryParse(parts[1], out total)
               && done >= 0 && total > 0 && done <= total;
    }
}
