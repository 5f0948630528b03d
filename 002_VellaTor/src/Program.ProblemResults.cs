using Microsoft.AspNetCore.Http;

internal partial class Program
{
    /// <summary>
    /// An RFC 7807 problem answer carrying a machine-readable code: clients read it from
    /// <c>error</c> or <c>reasonCode</c> (either works), the detail is for people.
    /// </summary>
    internal static IResult ProblemResult(int statusCode, string reasonCode, string detail) =>
        Results.Problem(
            detail: detail,
            statusCode: statusCode,
            extensions: new Dictionary<string, object?>
            {
                ["error"] = reasonCode,
                ["reasonCode"] = reasonCode
            });

    /// <summary>The same answer as <see cref="ProblemResult"/>, under the names other handlers use.</summary>
    internal static IResult ErrorResult(int statusCode, string reasonCode, string detail) =>
        ProblemResult(statusCode, reasonCode, detail);

    internal static IResult ProblemWithReasonCode(int statusCode, string reasonCode, string detail) =>
        ProblemResult(statusCode, reasonCode, detail);

    /// <summary>A sign-in or join link that is unknown, used up or past its time.</summary>
    internal static IResult LinkExpiredResult() =>
        ProblemResult(StatusCodes.Status404NotFound, "link_expired", "The link is invalid or expired. Request a new one.");
}
