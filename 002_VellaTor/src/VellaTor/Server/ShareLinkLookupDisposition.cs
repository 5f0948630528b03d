/*
 * Result of looking up a share link: found, conflict, or outcome unknown.
 */
namespace VellaTor.Server;

internal enum ShareLinkLookupDisposition
{
    Found,
    Conflict,
    OutcomeUnknown
}
