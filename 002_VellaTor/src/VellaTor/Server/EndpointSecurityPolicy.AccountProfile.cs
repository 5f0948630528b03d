/*
 * Maps three account-profile routes, each written as "VERB path", to BearerSubjectOnly; keys
 * compare ordinally, so lookups must match case exactly.
 */
namespace VellaTor.Server;

internal static partial class EndpointSecurityPolicy
{
    public static IReadOnlyDictionary<string, EndpointAuthClass> AccountRoutes { get; } =
        new Dictionary<string, EndpointAuthClass>(StringComparer.Ordinal)
        {
            ["PUT /me/name"] = EndpointAuthClass.BearerSubjectOnly,
            ["POST /me/account-key-envelope/ack"] = EndpointAuthClass.BearerSubjectOnly,
            ["PUT /me/key-store-status"] = EndpointAuthClass.BearerSubjectOnly
        };
}
