using System.Net;
using System.Net.Http;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The poll loop that notices a SENT grant being matched by the other device.
/// It polls the grant's state until it reaches a terminal state or the cap.
/// </summary>
internal static class DeviceGrantCompletionWatch
{
    /// <summary>Poll cadence.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    /// <summary>How many polls the watch makes before it gives up.</summary>
    public const int MaxPolls = 300;

    /// <summary>Unauthorized is ambiguous: a trust failure or a bearer that
    /// expired mid-watch. Unauthorized reads are retried as the latter, and the
    /// watch only calls it unsupported after the third consecutive one.</summary>
    public const int MaxUnauthorizedReads = 3;

    /// <summary>Longest device name shown to the approver.</summary>
    public const int MaxDisplayedNameLength = 40;

    /// <summary>
    /// Runs until a terminal read or the cap. The delay and the read are given
    /// the token, and stillCurrent is re-checked after every await so a window
    /// the user closed stops sending requests.
    /// </summary>
    public static async Task<DeviceGrantWatchEnd> RunAsync(
        Func<CancellationToken, Task<ContactClipboardWireResult<ContactClipboardDeviceGrantStateDto>>> read,
        Func<bool> stillCurrent,
        Func<TimeSpan, CancellationToken, Task> delay,
        int maxPolls,
        CancellationToken cancellationToken)
    {
        // Counts consecutive unauthorized reads only; any successful read resets it, so three
        // unauthorized reads split by a success never end the watch.
        int unauthorized = 0;
        // With the 3-second interval and 300 polls the watch lasts about 15 minutes, plus the time
        // the reads take.
        for (int poll = 0; poll < maxPolls; poll++)
        {
            // The delay comes before the first read, so the first read happens one interval after
            // the grant was sent.
            try { await delay(Interval, cancellationToken); }
            catch (OperationCanceledException) { return DeviceGrantWatchEnd.Closed; }
            // A delay can finish normally even after cancellation, so the token is checked here as
            // well as the window.
            if (!stillCurrent() || cancellationToken.IsCancellationRequested)
                return DeviceGrantWatchEnd.Closed;

            ContactClipboardWireResult<ContactClipboardDeviceGrantStateDto> outcome;
            // A cancellation not from our token, such as an HttpClient timeout, falls through to
            // the next catch and counts as a network failure, not as a close.
            try { outcome = await read(cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            { return DeviceGrantWatchEnd.Closed; }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                                            or OperationCanceledException)
            {
                continue; // network/timeout: try again next cadence
            }
            // The read may finish after the window closed; its result is dropped so a closed
            // window never reports an end.
            if (!stillCurrent()) return DeviceGrantWatchEnd.Closed;

            if (outcome.Succeeded)
            {
                // Any successful read shows the bearer works again, so earlier unauthorized reads
                // stop counting toward the limit.
                unauthorized = 0;
                // Any state not listed here, including an unknown one, is treated as pending.
                switch (outcome.Value.State)
                {
                    case "completed": return DeviceGrantWatchEnd.Completed;
                    case "retired": return DeviceGrantWatchEnd.Retired;
                    case "declined": return DeviceGrantWatchEnd.DeclinedCodeMismatch;
                }
                continue; // pending: keep watching
            }

            // The prefix increment lets the first and second unauthorized reads retry; the third
            // fails this test and falls through to Unsupported.
            if (outcome.Error.Status == HttpStatusCode.Unauthorized
                && ++unauthorized < MaxUnauthorizedReads)
                continue; // possibly an expired bearer: the next read re-signs in

            // Backend refusing the call: stop quietly rather than hammer. An
            // unauthorized after the retries is a persistent trust failure, the
            // same bucket.
            if (outcome.Error.Status is HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                return DeviceGrantWatchEnd.Unsupported;
        }
        // Other error statuses, such as server errors, never end the watch early, so they also run
        // until the cap.
        return DeviceGrantWatchEnd.TimedOut;
    }

    /// <summary>
    /// The whole sent-grant handling: runs the watch, closes the code window when
    /// the grant completed or was declined, and tells the approver the end
    /// message. Nothing happens after the watch once the account is no longer
    /// current.
    /// </summary>
    public static async Task<DeviceGrantWatchEnd> WatchSentGrantAsync(
        Func<CancellationToken, Task<ContactClipboardWireResult<ContactClipboardDeviceGrantStateDto>>> read,
        IOwnDeviceKeyCodeWindow window,
        Func<bool> accountCurrent,
        Func<IOwnDeviceKeyCodeWindow, bool> closeIfShowing,
        Action<string> tellApprover,
        string joiningDeviceName,
        Func<TimeSpan, CancellationToken, Task> delay,
        int maxPolls,
        CancellationToken cancellationToken)
    {
        DeviceGrantWatchEnd end = await RunAsync(
            read, accountCurrent, delay, maxPolls, cancellationToken);
        // The account check runs again after the watch, because the account can change during the
        // final await before RunAsync returns.
        if (!accountCurrent()) return end;

        // Retired and timed-out ends leave the code window open.
        if (end is DeviceGrantWatchEnd.Completed or DeviceGrantWatchEnd.DeclinedCodeMismatch)
            closeIfShowing(window);

        if (EndMessage(end, joiningDeviceName) is { } message) tellApprover(message);
        return end;
    }

    /// <summary>
    /// The sanitized name of the device a refused grant was for, or null for
    /// nothing to show: a device name is free text the other device chose.
    /// </summary>
    internal static string? DisplayDeviceName(string? deviceName)
        => DeviceNameDisplay.Sanitize(deviceName);

    /// <summary>
    /// What the approver is told when the watch ends. Only the refusal is
    /// announced; every other end says nothing.
    /// </summary>
    public static string? EndMessage(DeviceGrantWatchEnd end, string? deviceName)
    {
        if (end != DeviceGrantWatchEnd.DeclinedCodeMismatch) return null;

        // The name lets the approver recognize which device refused.
        string? name = DisplayDeviceName(deviceName);
        return name is null
            ? Loc.T("ContactDeviceGrant_DeclinedCodeMismatchUnnamed")
            : Loc.TF("ContactDeviceGrant_DeclinedCodeMismatch", name);
    }
}
