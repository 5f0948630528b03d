namespace VellaTor.Core.Email;

/// <summary>The rendered subject and bodies of an e-mail, before a recipient is chosen.</summary>
public sealed record EmailContent(string Subject, string TextBody, string? HtmlBody);
