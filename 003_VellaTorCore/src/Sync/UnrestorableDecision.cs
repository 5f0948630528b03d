/*
 * Four decisions numbered zero to three; default(UnrestorableDecision) is Attempt.
 */
namespace VellaTor.Core.Sync;

public enum UnrestorableDecision
{
    Attempt,
    AttemptSuperseded,
    AttemptReprobe,
    Defer,
}
