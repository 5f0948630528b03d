/*
 * Declares the contact-clipboard route table: each key is an HTTP verb, a space and a route
 * template with literal placeholders such as {offerId} or {joinRequestId}, and every entry maps to
 * BearerSubjectOnly.
 */
namespace VellaTor.Server;

internal static partial class EndpointSecurityPolicy
{
    /// <summary>
    /// Built once during static initialization of the partial class and exposed only as a read-only
    /// view. The ordinal comparer makes keys case-sensitive, so "get /contact-clipboard/..." would
    /// not match. A template with a differently named placeholder, such as {id} instead of
    /// {offerId}, would also miss, because placeholders are compared as plain text.
    /// </summary>
    public static IReadOnlyDictionary<string, EndpointAuthClass> ContactClipboardRoutes { get; } =
        new Dictionary<string, EndpointAuthClass>(StringComparer.Ordinal)
        {
            ["GET /contact-clipboard/v1/me/keyset"] = EndpointAuthClass.BearerSubjectOnly,
            ["PUT /contact-clipboard/v1/me/keyset"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/me/keyset/reset"] = EndpointAuthClass.BearerSubjectOnly,
            ["PUT /contact-clipboard/v1/me/device-grants/{joinRequestId}"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/me/device-grants/{joinRequestId}"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/me/device-grants/{joinRequestId}/completed"] =
                EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/me/device-grants/{joinRequestId}/status"] =
                EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/contacts/{participantId}/keyset"] =
                EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/offers"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/offers/incoming"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/offers/sent"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/offers/{offerId}"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/offers/{offerId}/claim"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /contact-clipboard/v1/offers/{offerId}/content"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/offers/{offerId}/copied"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/offers/{offerId}/decline"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /contact-clipboard/v1/offers/{offerId}/recall"] = EndpointAuthClass.BearerSubjectOnly
        };
}
