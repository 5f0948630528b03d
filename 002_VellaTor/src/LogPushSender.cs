using VellaTor.Core.Push;

/// <summary>
/// The push sender used when no push service (APNs/FCM) is configured: each wake push is written
/// to the log instead of being delivered, like the e-mail sender without SMTP.
/// </summary>
internal sealed class LogPushSender : IPushSender
{
    private readonly Action<string> _logSink;

    public LogPushSender(Action<string> logSink)
    {
        ArgumentNullException.ThrowIfNull(logSink);
        _logSink = logSink;
    }

    public Task SendAsync(string deviceId, PushMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();
        _logSink($"[push] (log only, no push service configured) device={deviceId} priority={message.Priority} " +
                 $"data={string.Join(",", message.Data.Select(pair => pair.Key + "=" + pair.Value))}");
        return Task.CompletedTask;
    }
}
