namespace VellaTor.Core.Email;

/// <summary>
/// The sender used when no mail server is configured: every message, sign-in codes included,
/// goes to the log instead of a mailbox.
/// </summary>
public sealed class LogEmailSender : IEmailSender
{
    private readonly Action<string> _logSink;

    public LogEmailSender(Action<string> logSink)
    {
        ArgumentNullException.ThrowIfNull(logSink);
        _logSink = logSink;
    }

    public Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();
        _logSink($"[email] (log only, no SMTP configured) to={message.To} subject=\"{message.Subject}\"" +
                 (message.ReplyTo is null ? "" : $" reply-to={message.ReplyTo}") +
                 Environment.NewLine + message.TextBody);
        return Task.CompletedTask;
    }
}
