/*
 * Results of adopting a legacy alias, numbered from one, so the default zero names no member.
 */
namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal enum ContactLegacyAliasAdoptionStatus
{
    NotFound = 1,
    Adopted,
    AlreadyPresent,
    Ambiguous,
    Invalid,
    Unavailable,
    Mismatch,
}
