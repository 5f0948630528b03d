/*
 * Builds the HTTP results for scope failures. Folder and device mismatches become 403 problem
 * details with a reasonCode extension and the offending id.
 */
namespace VellaTor.Server;

internal static class EndpointSecurityResponses
{
    public static IResult FolderScopeMismatch(string folderId)
    {
        return Results.Problem(
            detail: "The requested folder must match the bearer token request scope.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Folder scope mismatch",
            extensions: new Dictionary<string, object?>
            {
                ["reasonCode"] = "folder_scope_mismatch",
                ["folderId"] = folderId
            });
    }

    /// <summary>
    /// A plain 404 JSON object rather than problem details, so clients read code here instead of
    /// reasonCode.
    /// </summary>
    public static IResult RecordNotFound(string recordId)
    {
        return Results.NotFound(new
        {
            code = "record_not_found",
            recordId
        });
    }

    public static IResult DeviceSessionMismatch(string deviceId)
    {
        return Results.Problem(
            detail: "The claimed device id does not match the bearer token session.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Device session mismatch",
            extensions: new Dictionary<string, object?>
            {
                ["reasonCode"] = "device_session_mismatch",
                ["deviceId"] = deviceId
            });
    }
}
