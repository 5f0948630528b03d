namespace VellaTor.Core.Email;

/// <summary>One prepared e-mail for a single recipient.</summary>
public sealed record EmailMessage(
    string To,
    string Subject,
    string TextBody,
    string? HtmlBody = null,
    string? ReplyTo = null)
{
    /// <summary>The rendered <paramref name="content"/> addressed to <paramref name="to"/>.</summary>
    public static EmailMessage For(string to, EmailContent content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        ArgumentNullException.ThrowIfNull(content);
        return new EmailMessage(to.Trim(), content.Subject, content.TextBody, content.HtmlBody);
    }
}
