/*
 * Shows Linux desktop notifications by running the notify-send helper in the background, and
 * invokes a callback when the user picks the notification's default action. TryNotify checks the
 * HelperMissing latch and takes a slot from a 32-slot semaphore, then starts RunAsync without
 * awaiting it. RunAsync awaits a capability probe that runs once per process, builds the helper
 * arguments from that probe and runs the helper through RunProcessAsync. Any run that does not
 * activate discards the token, and every run releases its semaphore slot in its finally block.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Security;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal static class LinuxDesktopNotifier
{
    private const int TransientNoticeMs = 6000;
    /// <summary>
    /// Returns false without starting anything if the HelperMissing latch is not open or all 32
    /// slots are taken. Wait(0) never blocks, and the slot it takes is released only by RunAsync.
    /// </summary>
    internal static bool TryNotify(string title, string body, string openLabel, string token,
        Action<string> activate, System.Threading.CancellationToken cancellation, bool transient = false)
    {
        if (!HelperMissing.IsOpen(DateTimeOffset.UtcNow)) return false;
        if (!ActiveHelpers.Wait(0)) return false;
        // The task is discarded, so RunAsync must catch its own exceptions; its final catch takes
        // any exception type.
        _ = RunAsync(title, body, openLabel, token, activate, cancellation, transient);
        return true;
    }

    private static async Task RunAsync(string title, string body, string openLabel, string token,
        Action<string> activate, System.Threading.CancellationToken cancellation, bool transient)
    {
        var activated = false;
        try
        {
            var capabilities = await CapabilitiesTask.Value.ConfigureAwait(false);
            // The first probe can take up to about ten seconds, so cancellation and the token are
            // checked again after it.
            cancellation.ThrowIfCancellationRequested();
            if (!NativeNotifier.IsCurrentActivation(token)) return;
            var args = new List<string> { "--app-name=VellaTor" };
            // Transient notices never get an action, because they expire after TransientNoticeMs
            // and the helper would have no click to wait for.
            var withAction = capabilities.ClientActions && !transient;
            if (transient) args.AddRange(["--transient", "--expire-time=" + TransientNoticeMs.ToString()]);
            if (withAction) args.Add("--action=default=" + openLabel);
            // The action is still added when only the client side supports it; this line only logs
            // that clicks may not arrive.
            if (!transient && (!capabilities.ClientActions || !capabilities.ServerActions))
                DiagLog.Step("NOTIFY", "Linux notification actions unavailable or unconfirmed; attention retained");
            // The separator keeps a title or body that starts with a dash from being read as a
            // helper option.
            args.Add("--");
            args.Add(title);
            // Markup defaults to true when the bus probe fails, so in that case the body is still
            // escaped.
            args.Add(capabilities.BodyMarkup ? SecurityElement.Escape(body) ?? string.Empty : body);
            // With an action, notify-send stays running until the user chooses or dismisses, hence
            // the 24-hour limit against 10 seconds otherwise.
            var result = await RunProcessAsync("notify-send", args,
                withAction ? TimeSpan.FromHours(24) : TimeSpan.FromSeconds(10), cancellation).ConfigureAwait(false);
            if (result.ExitCode != 0) { DiagLog.Fail("NOTIFY", "Linux notification", $"helper exit {result.ExitCode}; attention retained"); return; }
            // notify-send prints the key of the chosen action, and "default" is the key given in
            // the --action argument. The token is checked again because it may have been replaced
            // while the helper waited.
            if (withAction && result.Output.Split('\n', StringSplitOptions.TrimEntries).Any(line => line == "default")
                && NativeNotifier.IsCurrentActivation(token)) { activate(token); activated = true; }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 2)
        {
            // Native error 2 is ENOENT, meaning the executable was not found; the notice is logged
            // only when MarkMissing returns true.
            if (HelperMissing.MarkMissing(DateTimeOffset.UtcNow))
                DiagLog.Notice("NOTIFY", $"Linux notification helper cannot start (native error {exception.NativeErrorCode}); desktop notifications disabled, attention retained",
                    "linux-notify-helper-unavailable", exception.NativeErrorCode.ToString());
        }
        catch (Exception exception) { DiagLog.Fail("NOTIFY", "Linux notification", exception.GetType().Name + "; attention retained"); }
        finally
        {
            if (!activated) NativeNotifier.DiscardActivation(token);
            ActiveHelpers.Release();
        }
    }

    private sealed record Capabilities(bool ClientActions, bool ServerActions, bool BodyMarkup);
    /// <summary>
    /// Lazy makes every caller share one probe task, and the probe swallows the expected start and
    /// timeout errors.
    /// </summary>
    private static readonly Lazy<Task<Capabilities>> CapabilitiesTask = new(ProbeCapabilitiesAsync);
    private static readonly SemaphoreSlim ActiveHelpers = new(32, 32);
    private static readonly NotifyHelperLatch HelperMissing = new(TimeSpan.FromMinutes(10));

    private static async Task<Capabilities> ProbeCapabilitiesAsync()
    {
        var clientActions = false;
        var serverActions = false;
        // Starts true so that a failed probe escapes the body rather than sending raw text.
        var markup = true;
        try
        {
            var action = await RunProcessAsync("notify-send", ["--help"],
                TimeSpan.FromSeconds(5), CancellationToken.None).ConfigureAwait(false);
            clientActions = action.ExitCode == 0 && action.Output.Contains("--action", StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or OperationCanceledException) { }
        try
        {
            var capabilities = await RunProcessAsync("gdbus", ["call", "--session", "--dest", "org.freedesktop.Notifications",
                "--object-path", "/org/freedesktop/Notifications", "--method", "org.freedesktop.Notifications.GetCapabilities"],
                TimeSpan.FromSeconds(5), CancellationToken.None).ConfigureAwait(false);
            if (capabilities.ExitCode == 0)
            {
                serverActions = ContainsCapability(capabilities.Output, "actions");
                markup = ContainsCapability(capabilities.Output, "body-markup");
            }
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or OperationCanceledException) { }
        return new Capabilities(clientActions, serverActions, markup);
    }

    /// <summary>
    /// gdbus prints capabilities as quoted strings, for example (['actions', 'body-markup'],), so
    /// the quotes stop "actions" from matching inside a longer name.
    /// </summary>
    internal static bool ContainsCapability(string output, string capability) =>
        output.Contains("'" + capability + "'", StringComparison.Ordinal)
        || output.Contains("\"" + capability + "\"", StringComparison.Ordinal);
    private sealed record ProcessResult(int ExitCode, string Output);
    private static async Task<ProcessResult> RunProcessAsync(string executable, IEnumerable<string> args,
        TimeSpan maximumLifetime, CancellationToken cancellation)
    {
        var startInfo = new ProcessStartInfo(executable)
        {UseShellExecute=false, CreateNoWindow=true,
         RedirectStandardOutput=true, RedirectStandardError=true};
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // When the limit passes, the linked token cancels the wait, which sends control to the
        // catch that kills the helper.
        lifetime.CancelAfter(maximumLifetime);
        cancellation.ThrowIfCancellationRequested();
        using var process = Process.Start(startInfo) ?? throw new IOException("Notification helper did not start");
        // Callers supply only constant metadata/actions; title and body stay after the
        // argument separator. No helper output is logged or inserted into UI state.
        var stdout = DrainAsync(process.StandardOutput, lifetime.Token);
        // Both streams are read while the process is still running, so a full pipe cannot stall
        // the helper before it exits.
        var stderr = DrainAsync(process.StandardError, lifetime.Token);
        try
        {
            await process.WaitForExitAsync(lifetime.Token).ConfigureAwait(false);
            var output = await stdout.ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            return new ProcessResult(process.ExitCode, output);
        }
        catch
        {
            // Runs on timeout, caller cancellation or a read failure, and kills child processes as
            // well before the exception is rethrown.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
            // Cancel the reader tasks before the process is disposed; both end at EOF
            // after the kill or through this cancellation.
            lifetime.Cancel();
            try { await Task.WhenAll(stdout, stderr).ConfigureAwait(false); }
            catch (Exception exception) when (exception is OperationCanceledException or IOException) { }
            throw;
        }
    }

    private static async Task<string> DrainAsync(StreamReader reader, CancellationToken cancellation)
    {
        var output = new StringBuilder();
        var buffer = new char[2048];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false)) > 0)
            if (output.Length < 8192) output.Append(buffer, 0, Math.Min(read, 8192 - output.Length));
        return output.ToString();
    }
}
