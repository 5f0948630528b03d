/*
 * Lists six contact routes, including folder contact invitations, all classed BearerSubjectOnly.
 */
namespace VellaTor.Server;

internal static partial class EndpointSecurityPolicy
{
    /// <summary>
    /// Keys pair verb and path, so POST and DELETE on /block are separate entries.
    /// </summary>
    public static IReadOnlyDictionary<string, EndpointAuthClass> ContactRoutes { get; } =
        new Dictionary<string, EndpointAuthClass>(StringComparer.Ordinal)
        {
            ["GET /me/contacts"] = EndpointAuthClass.BearerSubjectOnly,
            ["DELETE /me/contacts/{contactUserId}"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /folders/{folderId}/contact-invitations"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /me/contacts/{contactUserId}/block"] = EndpointAuthClass.BearerSubjectOnly,
            ["DELETE /me/contacts/{contactUserId}/block"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /me/contacts/{contactUserId}/block/undo"] = EndpointAuthClass.BearerSubjectOnly
        };
}
