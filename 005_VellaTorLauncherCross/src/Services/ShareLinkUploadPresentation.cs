using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How a share-link upload's outcome reads in the Send view and the main window.</summary>
internal static partial class ShareLinkUploadPresentation
{
    /// <summary>
    /// The line added to a ready link's status about its e-mail: sent to the recipient, or not
    /// sent (the link still works and can be shared by hand). Empty when no recipient was given.
    /// </summary>
    internal static string EmailFeedback(string? recipientEmail, bool emailSent)
    {
        if (string.IsNullOrWhiteSpace(recipientEmail)) return string.Empty;
        return " " + Loc.TF(emailSent ? "Send_LinkEmailSent" : "Send_LinkEmailNotSent", recipientEmail.Trim());
    }
}
