/*
 * The answers to a native tester request: accepted, or why it was refused.
 */
namespace VellaTor.Launcher.Cross.Diagnostics;

enum NativeTesterRequestDecision
{
    Accepted,
    WrongRoute,
    WrongMethod,
    InvalidBody,
    InvalidChallenge,
    Forbidden,
}
