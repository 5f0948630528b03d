namespace VellaTor.Core.Contact;

/// <summary>Whether a contact-form alert is sent, and to whom, or why it is skipped.</summary>
public sealed record ContactNotificationDecision(
    bool ShouldSend,
    string? ToAddress,
    string? ReplyToAddress,
    string? SkipReason)
{
    public static ContactNotificationDecision Send(string toAddress, string? replyToAddress) =>
        new(true, toAddress, replyToAddress, null);

    /// <summary>The server's name for <see cref="ToAddress"/>.</summary>
    public string? To => ToAddress;

    public static ContactNotificationDecision Skip(string reason) =>
        new(false, null, null, reason);
}
