using System.Globalization;
using System.Net;

namespace VellaTor.Core.Email;

/// <summary>
/// The relay's transactional e-mails (sign-in codes, folder invitations) as plain text and HTML.
/// Every inserted value is HTML-encoded in the HTML body, because names are chosen by users.
/// </summary>
public static class EmailTemplates
{
    private const string Product = "VellaTor";
    private const string HtmlOpen = "<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">";
    private const string HtmlClose = "</body></html>";
    private const string NotYou = "If you did not ask for this, you can ignore this e-mail.";

    /// <summary>A sign-in code valid for <paramref name="validMinutes"/> minutes, without a link.</summary>
    public static EmailContent OtpCodeOnly(string code, int validMinutes)
    {
        var subject = $"Your {Product} code: {code}";
        var text =
            $"Your {Product} code is {code}.\n\n" +
            $"It is valid for {Minutes(validMinutes)}. Enter it in the app where you asked for it.\n\n" +
            NotYou;
        var html = HtmlOpen +
            $"<p>Your {Product} code is</p>" +
            $"<p style=\"font-size:28px;font-weight:bold;letter-spacing:4px\">{Encode(code)}</p>" +
            $"<p>It is valid for {Encode(Minutes(validMinutes))}. Enter it in the app where you asked for it.</p>" +
            $"<p>{Encode(NotYou)}</p>" + HtmlClose;
        return new EmailContent(subject, text, html);
    }

    /// <summary>A sign-in code plus a one-click sign-in link, both valid for <paramref name="validMinutes"/> minutes.</summary>
    public static EmailContent Otp(string code, int validMinutes, string authUrl)
    {
        var subject = $"Your {Product} sign-in code: {code}";
        var text =
            $"Your {Product} sign-in code is {code}.\n\n" +
            $"Or sign in on this device with this link:\n{authUrl}\n\n" +
            $"The code and the link are valid for {Minutes(validMinutes)}.\n\n" +
            NotYou;
        var html = HtmlOpen +
            $"<p>Your {Product} sign-in code is</p>" +
            $"<p style=\"font-size:28px;font-weight:bold;letter-spacing:4px\">{Encode(code)}</p>" +
            $"<p>Or <a href=\"{Encode(authUrl)}\">sign in with one click</a>.</p>" +
            $"<p>The code and the link are valid for {Encode(Minutes(validMinutes))}.</p>" +
            $"<p>{Encode(NotYou)}</p>" + HtmlClose;
        return new EmailContent(subject, text, html);
    }

    /// <summary>An invitation to join a shared folder through <paramref name="joinUrl"/> before it expires.</summary>
    public static EmailContent FolderInvite(
        string inviterDisplayName,
        string folderDisplayName,
        string joinUrl,
        DateTimeOffset expiresAtUtc,
        string inviteEmail)
    {
        var expires = expiresAtUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
        var subject = $"{inviterDisplayName} shared \"{folderDisplayName}\" with you on {Product}";
        var text =
            $"{inviterDisplayName} invited {inviteEmail} to the shared folder \"{folderDisplayName}\".\n\n" +
            $"Join it here:\n{joinUrl}\n\n" +
            $"The invitation expires at {expires}.\n\n" +
            NotYou;
        var html = HtmlOpen +
            $"<p><b>{Encode(inviterDisplayName)}</b> invited {Encode(inviteEmail)} to the shared folder <b>{Encode(folderDisplayName)}</b>.</p>" +
            $"<p><a href=\"{Encode(joinUrl)}\">Join the folder</a></p>" +
            $"<p>The invitation expires at {Encode(expires)}.</p>" +
            $"<p>{Encode(NotYou)}</p>" + HtmlClose;
        return new EmailContent(subject, text, html);
    }

    private static string Minutes(int minutes) =>
        minutes == 1 ? "1 minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";

    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
