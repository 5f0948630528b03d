/*
 * Holds two route tables for manual transfer batches, each entry mapped to BearerSubjectOnly. One
 * table covers the v1 contact-batch routes. The other covers the three recovery routes under
 * /manual-transfer-batches.
 */
using System.Linq;

namespace VellaTor.Server;

internal static partial class EndpointSecurityPolicy
{
    /// <summary>
    /// Built with ToDictionary from a plain array of route strings. ToDictionary throws on a
    /// duplicate key, so listing a route twice makes static initialization fail instead of silently
    /// overwriting. The constant selector gives every route the same class, so a route needing a
    /// different class cannot be added here without changing the selector.
    /// </summary>
    public static IReadOnlyDictionary<string, EndpointAuthClass> ManualContactBatchRoutes { get; } =
        new[]
        {
            "GET /manual-transfer-contact-batches/v1/admitted-binding",
            "PUT /manual-transfer-contact-batches/v1/capability",
            "GET /manual-transfer-contact-batches/v1/preflight",
            "POST /manual-transfer-contact-batches/v1",
            "GET /manual-transfer-contact-batches/v1/lookup",
            "GET /manual-transfer-contact-batches/v1/offers",
            "GET /manual-transfer-contact-batches/v1/sent",
            "GET /manual-transfer-contact-batches/v1/{id}",
            "GET /manual-transfer-contact-batches/v1/{id}/status",
            "GET /manual-transfer-contact-batches/v1/{id}/sender-key",
            "POST /manual-transfer-contact-batches/v1/{id}/items/{index}",
            "POST /manual-transfer-contact-batches/v1/{id}/commit",
            "POST /manual-transfer-contact-batches/v1/{id}/accept",
            "GET /manual-transfer-contact-batches/v1/{id}/items/{index}/download",
            "POST /manual-transfer-contact-batches/v1/{id}/ack",
            "DELETE /manual-transfer-contact-batches/v1/{id}",
            "POST /manual-transfer-contact-batches/v1/{id}/decline",
            "POST /manual-transfer-contact-batches/v1/{id}/recall"
        }.ToDictionary(
            route => route,
            _ => EndpointAuthClass.BearerSubjectOnly,
            StringComparer.Ordinal);

    /// <summary>The account-migration recovery endpoints, scoped to the bearer subject.</summary>
    public static IReadOnlyDictionary<string, EndpointAuthClass> ManualBatchRecoveryRoutes { get; } =
        new Dictionary<string, EndpointAuthClass>(StringComparer.Ordinal)
        {
            ["GET /manual-transfer-batches/admitted-binding"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /manual-transfer-batches/lookup"] = EndpointAuthClass.BearerSubjectOnly,
            ["GET /manual-transfer-batches/history"] = EndpointAuthClass.BearerSubjectOnly
        };
}
