namespace VellaTor.Core.Email;

/// <summary>One prepared e-mail for a single recipient.</summary>
public sealed record EmailMessage(
    string To,
    string Subject,
    string TextBody,
    string? HtmlBody = null,
    string? ReplyTo = null);
