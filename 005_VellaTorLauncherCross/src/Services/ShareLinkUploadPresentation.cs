using System.Net;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;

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

    /// <summary>
    /// The status line for an upload that produced no link: the relay was not reached, the file is
    /// over the relay's size limit, the relay storage quota is used up, or a generic failure.
    /// </summary>
    internal static string Failure(HttpStatusCode status, string? body, bool noResponse)
    {
        if (noResponse) return Loc.T("Shell_RelayOffline");
        if (status == HttpStatusCode.RequestEntityTooLarge) return Loc.T("TransferRefusal_TooLarge");
        if (IsQuotaRefusal(status, body)) return Loc.T("TransferRefusal_RelayQuota");
        return Loc.T("Main_LinkFailedTryAgain");
    }

    /// <summary>
    /// Whether trying the same upload again can succeed: refusals that depend on the file or the
    /// account (too large, quota, a malformed request) cannot; transient failures can.
    /// </summary>
    internal static bool AllowsRetry(HttpStatusCode status, string? body)
    {
        if (status == HttpStatusCode.RequestEntityTooLarge || status == HttpStatusCode.BadRequest)
            return false;
        return !IsQuotaRefusal(status, body);
    }

    /// <summary>Logs and reports an upload failure by status only; the body never leaves the log line.</summary>
    internal static void RecordFailure(HttpStatusCode status, string? body, bool noResponse)
    {
        var code = noResponse ? "no-response" : ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture);
        DiagLog.Fail("SHARELINK", "POST", $"upload failed status={code} quota={IsQuotaRefusal(status, body)}", null);
        Telemetry.CaptureNotice(
            "Share-link upload failed (status " + code + ")",
            "sharelink",
            new[] { "sharelink-upload-failed", "status-" + code });
    }

    private static bool IsQuotaRefusal(HttpStatusCode status, string? body) =>
        status == HttpStatusCode.InsufficientStorage
        || ((status == HttpStatusCode.Forbidden || status == HttpStatusCode.Conflict || (int)status == 429)
            && (body ?? string.Empty).Contains("quota", StringComparison.OrdinalIgnoreCase));
}
