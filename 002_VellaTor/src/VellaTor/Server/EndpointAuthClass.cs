/*
 * Classifies the authentication an endpoint requires, ranging from public to bearer subject only.
 */
namespace VellaTor.Server;

internal enum EndpointAuthClass
{
    Public,
    CredentialOrCapability,
    ProtectedAdmin,
    BearerSubjectOrAdmin,
    BearerSubjectOnly
}
