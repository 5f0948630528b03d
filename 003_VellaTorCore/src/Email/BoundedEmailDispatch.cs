using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Email;

/// <summary>
/// Runs an outbound email with a hard wall-clock budget, so a slow relay cannot
/// hold the caller up.
///
/// <para>The send runs on its own task. If it finishes within the budget the
/// caller gets <see cref="EmailDispatchOutcome.Sent"/> or
/// <see cref="EmailDispatchOutcome.Failed"/>. On overrun the caller gets
/// <see cref="EmailDispatchOutcome.StillSending"/> and can carry on. The detached
/// send keeps running and reports its real outcome through the log sink and a
/// Telemetry notice or error.</para>
///
/// <para>One hook runs if the detached send later fails. A sibling hook runs only
/// if the detached send completes after the budget has elapsed. A failure inside
/// either hook is logged and reported, never rethrown.</para>
/// </summary>
public static class BoundedEmailDispatch
{
    /// <summary>
    /// Budget above zero races the send against a timer. Zero or negative never waits: an
    /// unfinished send is detached at once, and one already complete is reported as Sent or Failed.
    /// </summary>
    public static async Task<EmailDispatchOutcome> SendWithinAsync(
        IEmailSender sender,
        EmailMessage message,
        TimeSpan budget,
        Action<string>? log = null,
        string context = "email",
        Func<Exception, Task>? onBackgroundFailure = null,
        Func<Task>? onBackgroundSent = null)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(message);

        // A null log becomes a no-op, so every write below needs no null check.
        var write = log ?? (_ => { });

        // Task.Run so the send always starts on a pool thread: a sender that does
        // its work synchronously cannot block this caller, and a failure only
        // surfaces through the awaited task below or the detached continuation.
        var send = Task.Run(() => sender.SendAsync(message));

        if (budget > TimeSpan.Zero)
        {
            // When the send wins, the delay is cancelled immediately instead of
            // lingering as a timer.
            using var delayCts = new CancellationTokenSource();
            var delay = Task.Delay(budget, delayCts.Token);
            var first = await Task.WhenAny(send, delay).ConfigureAwait(false);
            delayCts.Cancel();
            // Any result other than the send task means the timer finished first. The send may
            // still be running or may fail later.
            if (!ReferenceEquals(first, send))
            {
                // Budget won: detach. The attached continuation observes the
                // eventual outcome, so a post-budget failure is not an
                // unobserved task exception.
                DetachAndReport(send, write, context, budget, onBackgroundFailure, onBackgroundSent);
                return EmailDispatchOutcome.StillSending;
            }
        }
        else if (!send.IsCompleted)
        {
            // A non-positive budget means "never wait for email". The still-running
            // send is detached and its outcome is observed by the continuation.
            DetachAndReport(send, write, context, budget, onBackgroundFailure, onBackgroundSent);
            return EmailDispatchOutcome.StillSending;
        }

        // Send completed within budget (already completed, or won the race).
        try
        {
            // Awaiting rethrows the sender's own exception rather than an AggregateException, so
            // the message below names the real failure type.
            await send.ConfigureAwait(false);
            return EmailDispatchOutcome.Sent;
        }
        catch (Exception ex)
        {
            write($"[email:bounded] {context}: send failed — {ex.GetType().Name}: {ex.Message}");
            Telemetry.CaptureError($"Email send failed ({context})", ex);
            return EmailDispatchOutcome.Failed;
        }
    }

    /// <summary>
    /// Nobody awaits the returned task. The continuation catches both hook failures, and its own
    /// logging runs outside any try.
    /// </summary>
    private static void DetachAndReport(
        Task send,
        Action<string> write,
        string context,
        TimeSpan budget,
        Func<Exception, Task>? onBackgroundFailure,
        Func<Task>? onBackgroundSent)
    {
        // The format drops a trailing zero, so a 2.5-second budget prints "2.5s", a 10-second one
        // "10s", and a zero budget "0s".
        write($"[email:bounded] {context}: relay slower than {budget.TotalSeconds:0.#}s — continuing in the background");
        Telemetry.CaptureNotice(
            $"Email relay exceeded the {budget.TotalSeconds:0.#}s send budget ({context}) — delivery continues in the background",
            loggerCategory: "email.bounded",
            subissueSlugs: [$"email-bounded-overbudget-{context}"]);

        // Report the eventual outcome in the background.
        _ = send.ContinueWith(async t =>
        {
            // A canceled task carries no Exception, so that case builds its own
            // OperationCanceledException for logging and the failure hook.
            if (t.IsFaulted || t.IsCanceled)
            {
                // GetBaseException unwraps the AggregateException to the innermost exception,
                // which is what the hook receives.
                var ex = t.Exception?.GetBaseException()
                    ?? (t.IsCanceled
                        ? new OperationCanceledException("Background email send was canceled.")
                        : new Exception("unknown"));
                write($"[email:bounded] {context}: background send failed — {ex.GetType().Name}: {ex.Message}");
                Telemetry.CaptureError($"Background email send failed ({context})", ex);

                if (onBackgroundFailure is not null)
                {
                    try
                    {
                        await onBackgroundFailure(ex).ConfigureAwait(false);
                    }
                    catch (Exception cleanupEx)
                    {
                        write($"[email:bounded] {context}: background failure cleanup failed — {cleanupEx.GetType().Name}: {cleanupEx.Message}");
                        Telemetry.CaptureError($"Background email failure cleanup failed ({context})", cleanupEx);
                    }
                }
            }
            else
            {
                // With a non-positive budget this line also appears, even though no time limit was
                // waited on.
                write($"[email:bounded] {context}: background send completed after the budget elapsed");
                if (onBackgroundSent is not null)
                {
                    try
                    {
                        await onBackgroundSent().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        write($"[email:bounded] {context}: background success hook failed — {ex.GetType().Name}: {ex.Message}");
                        Telemetry.CaptureError($"Background email success hook failed ({context})", ex);
                    }
                }
            }
        }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();
    }
}
