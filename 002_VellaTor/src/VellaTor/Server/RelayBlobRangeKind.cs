/*
 * Whether a relay blob range request covers all of the blob, part of it, or cannot be satisfied.
 */
namespace VellaTor.Server;

internal enum RelayBlobRangeKind
{
    Full,
    Partial,
    Unsatisfiable
}
