/*
 * Whether a materialized file matched, did not match, or could not be checked.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum MaterializedFileVerification
{
    Match,
    Mismatch,
    Unavailable,
}
