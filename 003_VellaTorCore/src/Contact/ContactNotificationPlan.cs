/*
 * Decides whether to send a contact notification: it skips with a reason code when SMTP or the
 * contact address is missing, and otherwise sends to the trimmed contact address.
 */
using System.Net.Mail;

namespace VellaTor.Core.Contact;

public static class ContactNotificationPlan
{
    public static ContactNotificationDecision Plan(bool smtpConfigured, string? contactEmail, string? submitterEmail)
    {
        if (!smtpConfigured) return ContactNotificationDecision.Skip("smtp_not_configured");
        if (string.IsNullOrWhiteSpace(contactEmail)) return ContactNotificationDecision.Skip("contact_email_not_configured");
        // A submitter address that is blank or fails MailAddress parsing leaves reply-to null and
        // does not stop the send.
        string? replyTo = null;
        if (!string.IsNullOrWhiteSpace(submitterEmail) && MailAddress.TryCreate(submitterEmail.Trim(), out _))
        {
            replyTo = submitterEmail.Trim();
        }
        return ContactNotificationDecision.Send(contactEmail.Trim(), replyTo);
    }
}
