/*
 * Decides whether a contact submission triggers a notification email, returning a skip with a
 * reason code when SMTP or the contact address is missing.
 */
using System.Net.Mail;

namespace VellaTor.Core.Contact;

public static class ContactNotificationPlan
{
    public static ContactNotificationDecision Plan(bool smtpConfigured, string? contactEmail, string? submitterEmail)
    {
        if (!smtpConfigured) return ContactNotificationDecision.Skip("smtp_not_configured");
        if (string.IsNullOrWhiteSpace(contactEmail)) return ContactNotificationDecision.Skip("contact_email_not_configured");
        string? replyTo = null;
        // An unparseable submitter address does not block sending; the mail simply goes out with
        // no reply-to.
        if (!string.IsNullOrWhiteSpace(submitterEmail) && MailAddress.TryCreate(submitterEmail.Trim(), out _)) replyTo = submitterEmail.Trim();
        return ContactNotificationDecision.Send(contactEmail.Trim(), replyTo);
    }
}
