using System.Net;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The user-facing line for a failed manual-transfer request.
/// </summary>
/// <remarks>
/// Below 500 the map defaults to an unexpected error, so a status code the
/// relay never defined reads as a fault of the app.
/// </remarks>
internal static class HttpFailurePresentation
{
    /// <summary>
    /// The line for a failed status.
    /// 401 reaching a request that should be authenticated can only mean the
    /// session has lapsed; telling the user to sign in again is the fix.
    /// </summary>
    public static string Message(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            => Loc.T("Main_ServerBusyTryAgain"),
        // Everything from 500 up is server trouble, not a fault of the app.
        _ when (int)status >= 500 => Loc.T("Main_ServerBusyTryAgain"),
        _ => Loc.T("Main_UnexpectedError")
    };
}
